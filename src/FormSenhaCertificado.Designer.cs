namespace LorneNor
{
    partial class FormSenhaCertificado
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSenhaCertificado));
            this.Bo_Confirma = new System.Windows.Forms.Button();
            this.Cb_ExibeCaracter = new System.Windows.Forms.CheckBox();
            this.Lb_SenhaCertificado = new System.Windows.Forms.Label();
            this.Ed_SenhaCertificado = new System.Windows.Forms.MaskedTextBox();
            this.SuspendLayout();
            // 
            // Bo_Confirma
            // 
            this.Bo_Confirma.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Bo_Confirma.Enabled = false;
            this.Bo_Confirma.Image = ((System.Drawing.Image)(resources.GetObject("Bo_Confirma.Image")));
            this.Bo_Confirma.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.Bo_Confirma.Location = new System.Drawing.Point(329, 59);
            this.Bo_Confirma.Name = "Bo_Confirma";
            this.Bo_Confirma.Size = new System.Drawing.Size(77, 23);
            this.Bo_Confirma.TabIndex = 3;
            this.Bo_Confirma.Text = "Confirmar";
            this.Bo_Confirma.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Bo_Confirma.UseVisualStyleBackColor = true;
            this.Bo_Confirma.Click += new System.EventHandler(this.Bo_Confirma_Click);
            // 
            // Cb_ExibeCaracter
            // 
            this.Cb_ExibeCaracter.AutoSize = true;
            this.Cb_ExibeCaracter.Location = new System.Drawing.Point(31, 63);
            this.Cb_ExibeCaracter.Name = "Cb_ExibeCaracter";
            this.Cb_ExibeCaracter.Size = new System.Drawing.Size(123, 17);
            this.Cb_ExibeCaracter.TabIndex = 2;
            this.Cb_ExibeCaracter.Text = "Exibir senha digitada";
            this.Cb_ExibeCaracter.UseVisualStyleBackColor = true;
            this.Cb_ExibeCaracter.Click += new System.EventHandler(this.Cb_ExibeCaracter_Click);
            // 
            // Lb_SenhaCertificado
            // 
            this.Lb_SenhaCertificado.AutoSize = true;
            this.Lb_SenhaCertificado.Location = new System.Drawing.Point(28, 12);
            this.Lb_SenhaCertificado.Name = "Lb_SenhaCertificado";
            this.Lb_SenhaCertificado.Size = new System.Drawing.Size(153, 13);
            this.Lb_SenhaCertificado.TabIndex = 0;
            this.Lb_SenhaCertificado.Text = "Informe a senha do certificado:";
            // 
            // Ed_SenhaCertificado
            // 
            this.Ed_SenhaCertificado.Location = new System.Drawing.Point(31, 28);
            this.Ed_SenhaCertificado.Name = "Ed_SenhaCertificado";
            this.Ed_SenhaCertificado.Size = new System.Drawing.Size(375, 20);
            this.Ed_SenhaCertificado.TabIndex = 1;
            this.Ed_SenhaCertificado.UseSystemPasswordChar = true;
            this.Ed_SenhaCertificado.TextChanged += new System.EventHandler(this.Ed_SenhaCertificado_TextChanged);
            // 
            // FormSenhaCertificado
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(422, 91);
            this.Controls.Add(this.Ed_SenhaCertificado);
            this.Controls.Add(this.Lb_SenhaCertificado);
            this.Controls.Add(this.Cb_ExibeCaracter);
            this.Controls.Add(this.Bo_Confirma);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSenhaCertificado";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Senha do Certificado";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button Bo_Confirma;
        private System.Windows.Forms.CheckBox Cb_ExibeCaracter;
        private System.Windows.Forms.Label Lb_SenhaCertificado;
        private System.Windows.Forms.MaskedTextBox Ed_SenhaCertificado;
    }
}
