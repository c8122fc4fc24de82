/*
 * Asks for a certificate password in a modal dialog; callers read vSenhaCertificado after
 * ShowDialog returns OK, which the confirm button sets through its DialogResult.
 */
using System;
using System.Windows.Forms;

namespace LorneNor
{
    public partial class FormSenhaCertificado : Form
    {
        public string vSenhaCertificado = "";
        public FormSenhaCertificado()
        {
            InitializeComponent();
        }

        private void Cb_ExibeCaracter_Click(object sender, EventArgs e)
        {
            Ed_SenhaCertificado.UseSystemPasswordChar = !Cb_ExibeCaracter.Checked;
        }

        private void Bo_Confirma_Click(object sender, EventArgs e)
        {
            vSenhaCertificado = Ed_SenhaCertificado.Text;
        }

        private void Ed_SenhaCertificado_TextChanged(object sender, EventArgs e)
        {
            // Disabling confirm while the box is empty keeps that button from storing an empty
            // password.
            Bo_Confirma.Enabled = Ed_SenhaCertificado.Text != "";
        }
    }
}
