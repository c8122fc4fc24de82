using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorneNor.Tests
{
    /// <summary>
    /// Cria com o openssl um certificado no padrão ICP-Brasil (entidade final, assinatura digital
    /// e não-repúdio, pontos de CRL e CNPJ no otherName 2.16.76.1.3.3), instala-o pelo
    /// ComunicadorSefaz como o ERP faz e, ao final, remove-o pelo mesmo caminho.
    /// </summary>
    public class CertificadoFixture : IDisposable
    {
        public const string Senha = "senha123";
        public const string Extensoes = "basicConstraints=critical,CA:FALSE\n" +
                                        "keyUsage=critical,digitalSignature,nonRepudiation\n" +
                                        "crlDistributionPoints=URI:http://127.0.0.1/ac.crl\n" +
                                        "subjectAltName=otherName:2.16.76.1.3.3;PRINTABLESTRING:12345678000195";

        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "LorneNorTestes" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly ComunicadorSefaz Comunicador = new ComunicadorSefaz();
        public readonly string Pfx;
        public readonly string Subject;

        public CertificadoFixture()
        {
            Directory.CreateDirectory(Pasta);
            Pfx = CriaPfx("principal", Extensoes);
            Subject = new X509Certificate2(Pfx, Senha).Subject;
            Assert.Equal("Certificado instalado com sucesso!", Comunicador.ManipulaCertificado("I", Pfx, Senha, ""));
        }

        /// <summary>
        /// Gera &lt;pasta&gt;/&lt;nome&gt;.pfx, com a senha de teste, um Subject único, as extensões dadas
        /// e a validade de pInicio a pFim (por omissão, de ontem a um ano), da empresa pEmpresa.
        /// </summary>
        public string CriaPfx(string pNome, string pExtensoes, DateTime? pInicio = null, DateTime? pFim = null, string pEmpresa = "Empresa Teste")
        {
            string vBase = Path.Combine(Pasta, pNome);
            File.WriteAllText(vBase + ".cnf", "[ca]\ndefault_ca=ac\n[ac]\ndatabase=" + vBase + ".idx\nnew_certs_dir=" + Pasta +
                              "\nrand_serial=yes\ndefault_md=sha256\npreserve=yes\npolicy=politica\n" +
                              "[politica]\ncountryName=optional\norganizationName=optional\ncommonName=supplied\n" +
                              "[req]\ndistinguished_name=dn\n[dn]\n[v3]\n" + pExtensoes + "\n");
            // O repositório do Mono muitas vezes não devolve a chave privada quando D, DP ou DQ
            // começa por um byte zero: essas chaves são sorteadas de novo.
            RSAParameters vChave;
            do
            {
                File.WriteAllText(vBase + ".idx", "");
                Openssl("req -new -newkey rsa:2048 -nodes -keyout " + vBase + ".key -out " + vBase + ".csr -config " + vBase + ".cnf" +
                        " -subj \"/C=BR/O=" + pEmpresa + "/CN=" + pNome.ToUpper() + " " + Path.GetFileName(Pasta) + ":12345678000195\"");
                Openssl("ca -batch -selfsign -notext -config " + vBase + ".cnf -keyfile " + vBase + ".key -in " + vBase + ".csr -out " + vBase + ".pem" +
                        " -startdate " + (pInicio ?? DateTime.UtcNow.AddDays(-1)).ToString("yyyyMMddHHmmss") + "Z" +
                        " -enddate " + (pFim ?? DateTime.UtcNow.AddDays(365)).ToString("yyyyMMddHHmmss") + "Z -extensions v3");
                Openssl("pkcs12 -export -in " + vBase + ".pem -inkey " + vBase + ".key -out " + vBase + ".pfx -passout pass:" + Senha +
                        " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                vChave = ((RSA)new X509Certificate2(vBase + ".pfx", Senha, X509KeyStorageFlags.Exportable).PrivateKey).ExportParameters(true);
            }
            while (vChave.D[0] == 0 || vChave.DP[0] == 0 || vChave.DQ[0] == 0);
            return vBase + ".pfx";
        }

        private static void Openssl(string pArgumentos)
        {
            ProcessStartInfo vInfo = new ProcessStartInfo("openssl", pArgumentos) { UseShellExecute = false, RedirectStandardError = true };
            using (Process vProcesso = Process.Start(vInfo))
            {
                string vErro = vProcesso.StandardError.ReadToEnd();
                vProcesso.WaitForExit();
                if (vProcesso.ExitCode != 0)
                    throw new Exception("openssl " + pArgumentos + ": " + vErro);
            }
        }

        public void Dispose()
        {
            Comunicador.ManipulaCertificado("D", "", "", Subject);
            Directory.Delete(Pasta, true);
        }
    }

    [CollectionDefinition("Certificado")]
    public class CertificadoCollection : ICollectionFixture<CertificadoFixture> { }
}
