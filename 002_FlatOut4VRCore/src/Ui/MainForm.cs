using System.Windows.Forms;
using FlatOut4VR.Core;

namespace FlatOut4VR.Ui;

internal sealed class MainForm : Form
{
    public int ExitCode { get; private set; }
    public MainForm(App app) { }
}
