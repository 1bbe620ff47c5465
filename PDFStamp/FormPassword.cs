/*
 * Password prompt dialog; callers fill label2 and read Password.
 */
using System.Windows.Forms;

namespace PDFStamp
{
    public partial class FormPassword : Form
    {
        public FormPassword()
        {
            InitializeComponent();
        }
    }
}
