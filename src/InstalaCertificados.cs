/*
 * Installs certificate files into the Windows certificate stores through CryptUI, and removes
 * certificates from the current user's personal store, one call at a time or as a batch read from
 * InstalaCertificados.xml next to the assembly. When the file path does not exist or the password
 * is empty, InstalarCertificado asks the user through a file dialog and FormSenhaCertificado. When
 * no subject is given, RemoverCertificado lets the user pick a certificate. The batch method calls
 * both with exceptions on and writes each outcome back into the XML, which it saves under a result
 * name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace LorneNor
{
    class InstalaCertificados
    {
        public const int CRYPTUI_WIZ_IMPORT_SUBJECT_FILE = 1;
        /// <summary>
        /// Managed layout of the import source for CryptUIWizImport; both strings are marshalled as
        /// wide-character pointers, and dwSize must hold the marshalled size of the struct, which
        /// is set before the call.
        /// </summary>
        public struct CRYPTUI_WIZ_IMPORT_SRC_INFO
        {
            public int dwSize;
            public int dwSubjectChoice;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszFileName;
            public int dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszPassword;
        }
        public const int CRYPT_EXPORTABLE = 0x00000001; // CRYPT_EXPORTABLE import flag
        public const int CRYPT_USER_PROTECTED = 0x00000002; // CRYPT_USER_PROTECTED import flag
        public const int CRYPTUI_WIZ_NO_UI = 0x0001;
        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report the failure code after this
        /// call returns false.
        /// </summary>
        [DllImport("CryptUI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptUIWizImport(
          int dwFlags,
          IntPtr hwndParent,
          IntPtr pwszWizardTitle,
          ref CRYPTUI_WIZ_IMPORT_SRC_INFO pImportSrc,
          IntPtr hDestCertStore
      );

        /// <summary>
        /// Returns a success message; on failure, pGeraExcecao chooses between throwing and
        /// returning a message that ends with the Win32 error code.
        /// </summary>
        public static string InstalarCertificado(string pArquivoCertificado , string pSenha, bool pGeraExcecao)
        {
            string lArquivoCertificado = pArquivoCertificado;
            // A missing file lets the user pick one; if the dialog is cancelled, the original path
            // is kept and passed on to the import.
            if (!(System.IO.File.Exists(lArquivoCertificado)))
            {
                System.Windows.Forms.OpenFileDialog fileDialog = new OpenFileDialog();
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    lArquivoCertificado = fileDialog.FileName;
                }
                fileDialog.Dispose();
            }           

            string lSenhaCertificado = pSenha;
            // A null or empty password opens the password dialog; on any result other than OK, the
            // password stays as given.
            if (lSenhaCertificado == "" || lSenhaCertificado == null){
                FormSenhaCertificado lFormSenhaCertificado = new FormSenhaCertificado();
                if (lFormSenhaCertificado.ShowDialog() == DialogResult.OK)
                    lSenhaCertificado = lFormSenhaCertificado.vSenhaCertificado;
                lFormSenhaCertificado.Dispose();
            }

            CRYPTUI_WIZ_IMPORT_SRC_INFO ImportSrc = new CRYPTUI_WIZ_IMPORT_SRC_INFO();
            ImportSrc.dwSize = Marshal.SizeOf(ImportSrc);
            ImportSrc.dwSubjectChoice = CRYPTUI_WIZ_IMPORT_SUBJECT_FILE;
            ImportSrc.pwszFileName = lArquivoCertificado;
            ImportSrc.pwszPassword = lSenhaCertificado;
            // CRYPT_EXPORTABLE marks the imported private key as exportable.
            ImportSrc.dwFlags = CRYPT_EXPORTABLE;
            // CRYPTUI_WIZ_NO_UI runs the import without the wizard, and a null destination store
            // leaves the choice of store to CryptUI.
            bool llRetorno = CryptUIWizImport(CRYPTUI_WIZ_NO_UI, IntPtr.Zero, IntPtr.Zero, ref ImportSrc, IntPtr.Zero);
            if (!llRetorno)
            {
                if (pGeraExcecao)
                    throw new Exception("Não foi possível instalar o certificado " + Environment.NewLine + Marshal.GetLastWin32Error());
                else
                    return "Não foi possível instalar o certificado " + Environment.NewLine + Marshal.GetLastWin32Error();
            }
            else
                return "Certificado instalado com sucesso!";
        }
        public static string RemoverCertificado(string pSubjectCertificado, bool pGeraExcecao)
        {
            try
            {
                string lSubjectCertificado = pSubjectCertificado;                
                X509Certificate2 lCertificado = null;
                // The current user's personal store is opened read-write because Remove needs
                // write access.
                X509Store lStore = new X509Store("My", StoreLocation.CurrentUser);
                lStore.Open(OpenFlags.ReadWrite);

                if (lSubjectCertificado == "" || lSubjectCertificado == null)
                {                    
                    // With no subject given, the user picks from the store's certificates;
                    // cancelling yields zero items, which throws and lands in the catch below.
                    X509Certificate2Collection lCollection = X509Certificate2UI.SelectFromCollection(lStore.Certificates, "Fornecedor Exemplo", "Selecione um Certificado", X509SelectionFlag.SingleSelection);
                    if (lCollection.Count != 1)
                        throw new CryptographicException("O Certificado não foi informado");

                    lSubjectCertificado = lCollection[0].Subject;
                }

                // Matching is on the exact Subject string and stops at the first hit, so with
                // duplicate subjects only the first certificate in enumeration order is removed.
                foreach (X509Certificate2 lCertificadoLocalizado in lStore.Certificates)
                    if (lCertificadoLocalizado.Subject == lSubjectCertificado)
                    {
                        lCertificado = lCertificadoLocalizado;
                        break;
                    }

                if (lCertificado == null)
                {    
                    throw new CryptographicException("O Certificado não foi localizado. Nome do Certificado: " + lSubjectCertificado);
                }

                lStore.Remove(lCertificado);       
                lStore.Close();

                return "Certificado removido com sucesso!";
            }
            catch (Exception ex)
            {
                // Every failure, including the ones thrown above, is wrapped with the original
                // message; pGeraExcecao picks between throwing it and returning it.
                if (pGeraExcecao)
                    throw new Exception ("Houve problemas durante a remoção do certificado." + Environment.NewLine + "Erro: " + ex.Message);
                else
                    return "Houve problemas durante a remoção do certificado." + Environment.NewLine + "Erro: " + ex.Message;
            }
        }
        public static void InstalaCertificadosConfig()
        {
            // The folder of the assembly's first module is used, so the XML files are read and
            // written next to the assembly rather than in the working directory.
            string lDirDll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            XmlDocument lXMLInstalaCert = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities.
            lXMLInstalaCert.XmlResolver = null;

            if (File.Exists(lDirDll + @"\InstalaCertificados.xml"))
            {
                lXMLInstalaCert.Load(lDirDll + @"\InstalaCertificados.xml");

                String lArquivo, lSenha, lSubject, lOperacao;

                XmlNodeList lListaCertificados = lXMLInstalaCert.GetElementsByTagName("Certificado");
                for (int ix = 0; ix < lListaCertificados.Count; ix++)
                {
                    lArquivo = ""; lSenha = ""; lSubject = ""; lOperacao = "";
                    // Each matching child overwrites its field, so a repeated tag leaves the last
                    // value; unknown tags are ignored.
                    foreach (XmlNode lElementChilds in lListaCertificados[ix])
                    {
                        if (lElementChilds.Name == "Arquivo_Certificado")
                            lArquivo = lElementChilds.InnerText;

                        if (lElementChilds.Name == "Senha")
                            lSenha = lElementChilds.InnerText;

                        if (lElementChilds.Name == "Operacao")
                            lOperacao = lElementChilds.InnerText;

                        if (lElementChilds.Name == "Subject")
                            lSubject = lElementChilds.InnerText;                       
                    }

                    XmlNode lResultado = lXMLInstalaCert.CreateNode(XmlNodeType.Element, "Resultado", null);
                    if (lOperacao == "I")
                    {
                        if (lArquivo != "" & lSenha != "")
                        {
                            try
                            {
                                InstalaCertificados.InstalarCertificado(lArquivo, lSenha, true);
                                lResultado.InnerXml = "Certificado instalado com sucesso!";
                                lListaCertificados[ix].PrependChild(lResultado);
                            }
                            catch (Exception ex)
                            {
                                // Error text goes through InnerText, so characters in the message
                                // are escaped rather than parsed as markup.
                                lResultado.InnerText = ex.Message;
                                lListaCertificados[ix].PrependChild(lResultado);
                            }
                        }
                    }
                    else if (lOperacao == "D")
                    {
                        try
                        {
                            // An empty Subject makes RemoverCertificado show its selection dialog
                            // even in batch mode.
                            InstalaCertificados.RemoverCertificado(lSubject, true);
                            lResultado.InnerXml = "Certificado removido com sucesso!";
                            lListaCertificados[ix].PrependChild(lResultado);
                        }
                        catch (Exception ex)
                        {
                            lResultado.InnerText = ex.Message;
                            lListaCertificados[ix].PrependChild(lResultado);
                        }
                    }
                }
                // The input file is deleted once all entries are processed, so each file is run
                // only once; the loaded document, with a Resultado prepended to each handled
                // Certificado, is then saved under the result name.
                File.Delete(lDirDll + @"\InstalaCertificados.xml");

                lXMLInstalaCert.Save(lDirDll + @"\InstalaCertificados_Resultado.xml");
            }
        }
    }
}
