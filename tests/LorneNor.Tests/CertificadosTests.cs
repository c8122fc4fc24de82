/*
 * Checks ComunicadorSefaz's certificate listing, validation, installation and removal against the
 * certificate that the shared fixture installed, comparing the exact strings each call returns or
 * throws. ManipulaCertificado reports its failures as returned text, while ValidaCertificado
 * throws. The last test answers the password dialog from a timer.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace LorneNor.Tests
{
    [Collection("Certificado")]
    public class CertificadosTests
    {
        private readonly CertificadoFixture vFixture;

        public CertificadosTests(CertificadoFixture pFixture)
        {
            vFixture = pFixture;
        }

        /// <summary>
        /// The result is rounded half to even, so midnight on 1 Jan 2000 (−0.5 days) gives 2451544,
        /// and 2000-01-02 12:00 gives 2451546.
        /// </summary>
        private static string JulianoDe(DateTime pData)
        {
            // 1 jan 2000, 12h, é o dia juliano 2451545
            return Math.Round(2451545 + (pData - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays).ToString();
        }

        [Fact]
        public void PublicaCertificadosListaOInstalado()
        {
            XmlDocument vXml = new XmlDocument();
            vXml.LoadXml(vFixture.Comunicador.PublicaCertificados());
            // Picks the listed certificate whose Subject text equals the fixture's Subject
            // exactly.
            XmlNode vCertificado = vXml.SelectSingleNode("/Certificates/Certificate[Subject='" + vFixture.Subject + "']");
            Assert.NotNull(vCertificado);

            X509Certificate2 vEsperado = new X509Certificate2(vFixture.Pfx, CertificadoFixture.Senha);
            // FriendlyName must equal the text between "CN=" and the first comma, so the Subject
            // must begin with the common name.
            Assert.Equal(vFixture.Subject.Substring(3, vFixture.Subject.IndexOf(',') - 3), vCertificado["FriendlyName"].InnerText);
            Assert.Equal(vEsperado.SerialNumber, vCertificado["SerialNumber"].InnerText);
            // Both dates are compared as Julian day numbers, so only the rounded day has to agree.
            Assert.Equal(JulianoDe(vEsperado.NotBefore), vCertificado["NotBefore"].InnerText);
            Assert.Equal(JulianoDe(vEsperado.NotAfter), vCertificado["NotAfter"].InnerText);
        }

        [Fact]
        public void ValidaCertificadoAceitaOInstaladoERecusaODesconhecido()
        {
            Assert.Equal("Certificado correto", vFixture.Comunicador.ValidaCertificado(vFixture.Subject));
            Exception vErro = Assert.Throws<Exception>(() => vFixture.Comunicador.ValidaCertificado("CN=NINGUEM NESTA MAQUINA"));
            Assert.Equal("O Certificado não foi localizado. Nome do Certificado: CN=NINGUEM NESTA MAQUINA", vErro.Message);
        }

        [Fact]
        public void InstalacaoComSenhaErradaFalha()
        {
            string vResultado = vFixture.Comunicador.ManipulaCertificado("I", vFixture.Pfx, "errada", "");
            // Only the prefix and its line break are fixed; the rest of the returned text is not
            // checked.
            Assert.StartsWith("Não foi possível instalar o certificado " + Environment.NewLine, vResultado);
        }

        [Fact]
        public void RemocaoDeSubjectDesconhecidoFalha()
        {
            Assert.Equal("Houve problemas durante a remoção do certificado." + Environment.NewLine +
                         "Erro: O Certificado não foi localizado. Nome do Certificado: CN=INEXISTENTE",
                         vFixture.Comunicador.ManipulaCertificado("D", "", "", "CN=INEXISTENTE"));
        }

        [Fact]
        public void OperacaoInvalidaDevolveOUso()
        {
            Assert.Equal("Os valores válidos para o parâmetro pOperacao são:" + Environment.NewLine +
                         "I = Inclusão" + Environment.NewLine + "D = Exclusão",
                         vFixture.Comunicador.ManipulaCertificado("X", "", "", ""));
        }

        [Fact]
        public void SenhaVaziaPedeASenhaNoDialogo()
        {
            string vPfx = vFixture.CriaPfx("dialogo", CertificadoFixture.Extensoes);
            string vSubject = new X509Certificate2(vPfx, CertificadoFixture.Senha).Subject;
            bool? vHabilitadoVazio = null, vHabilitadoDigitado = null;

            // A WinForms Timer ticks only through this thread's message loop, so it fires while
            // ManipulaCertificado blocks showing the dialog, polling every 200 ms until the form
            // appears.
            Timer vTimer = new Timer { Interval = 200 };
            vTimer.Tick += (s, e) =>
            {
                Form vForm = Application.OpenForms.OfType<FormSenhaCertificado>().FirstOrDefault();
                if (vForm == null)
                    return;
                // Stopping first keeps a later tick from acting on the same dialog again.
                vTimer.Stop();
                // Controls[name] searches only the form's direct children.
                Button vConfirma = (Button)vForm.Controls["Bo_Confirma"];
                vHabilitadoVazio = vConfirma.Enabled;
                vForm.Controls["Ed_SenhaCertificado"].Text = CertificadoFixture.Senha;
                // Reading Enabled right after setting Text expects the dialog to toggle the button
                // synchronously on the text change.
                vHabilitadoDigitado = vConfirma.Enabled;
                vConfirma.PerformClick();
            };
            vTimer.Start();
            string vResultado = vFixture.Comunicador.ManipulaCertificado("I", vPfx, "", "");
            vTimer.Dispose();

            Assert.False(vHabilitadoVazio);
            Assert.True(vHabilitadoDigitado);
            Assert.Equal("Certificado instalado com sucesso!", vResultado);
            // This test removes the certificate it installed, because the fixture's Dispose
            // removes only its own Subject.
            Assert.Equal("Certificado removido com sucesso!", vFixture.Comunicador.ManipulaCertificado("D", "", "", vSubject));
        }
    }
}
