using System;
using System.Windows;

namespace QuadaRo.AIAssistant
{
    /// <summary>
    /// The start: the platform opens the assistant beside itself with "left,top,base64 id".
    /// </summary>
    public static class App
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new Application().Run(new mywindow(args));
        }
    }
}
