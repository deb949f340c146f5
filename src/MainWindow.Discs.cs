using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    partial class MainWindow
    {
        async Task LoadDiscs() { await Task.Yield(); throw new NotImplementedException(); }
    }
}
