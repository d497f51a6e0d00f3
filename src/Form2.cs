/*
 * A blank form whose only behaviour is building its designer layout.
 */
using System.Windows.Forms;

namespace AccountCreator
{
    public partial class Form2 : Form
    {
        public Form2()
        {
            InitializeComponent();
        }
    }
}
