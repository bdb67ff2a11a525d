using System.Windows.Forms;

namespace LS4AddChannel
{
    /// <summary>
    /// Main window of the resilience tester.
    /// </summary>
    public class LS4AddChannel : Form
    {
    }
}
