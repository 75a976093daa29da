using System.Windows.Forms;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.Persistence;
using Orbiter_Navigator.View3D;

namespace Orbiter_Navigator
{
    /// <summary>
    /// Callback for delivering the result of a dialog.
    /// </summary>
    public delegate void ModalResultDelegate(DialogResult result);
}
