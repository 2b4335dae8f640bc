using System.Windows.Forms;

namespace Woocommerce_Valvirel_Integration
{
    /// <summary>
    /// Declared by Form1's mainForm field; nothing else uses it.
    /// </summary>
    public class MainForm : Form
    {
    }
}
