using System.Windows.Forms;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
    }
}
