// Stand-in for the QuadaRo platform's shared .NET library TsShareNet: only the folder the AI Assistant logs to.
using System;
using System.IO;

namespace TsShareNet
{
    public enum SpecialFolder
    {
        CommonApplicationDataAws,
    }

    public static class QuadaRoEnvironment
    {
        /// <summary>The platform's folder under CommonApplicationData, created if missing.</summary>
        public static string GetFolderPath(SpecialFolder folder)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadaRo Technologies", "QuadaRo", "Aws");
            return Directory.CreateDirectory(path).FullName;
        }
    }
}
