using System.Windows.Forms;

namespace telviRio.integrator.wapro.gui
{
}
