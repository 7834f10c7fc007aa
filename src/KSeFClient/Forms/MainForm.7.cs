using System.Windows.Forms;
using KSeFClient.Constants;
using KSeFClient.Signal;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
    }
}
