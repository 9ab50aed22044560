/*
 * A form whose constructor only builds its controls.
 */
using System.Windows.Forms;

namespace CydaTro
{
	public partial class Processing : Form
	{
		public Processing()
		{
			InitializeComponent();
		}
	}
}
