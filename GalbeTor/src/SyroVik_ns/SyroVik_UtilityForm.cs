/*
 * An empty Windows Forms form class with no members of its own.
 */
using System.Windows.Forms;

namespace SyroVik_ns
{
    internal class SyroVik_UtilityForm : Form
    {
    }
}
