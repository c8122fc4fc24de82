/*
 * Reads a command and its arguments from the command line, calls the matching ComunicadorSefaz
 * method and prints the result. The -t and -m options are taken out first and set CodTransacao and
 * MonitoraExecucao on the instance the call then uses. Exit code 0 follows a printed result and 2
 * follows the usage text. Exit code 1 follows an exception message from inside the try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorneNor;

namespace Exemplo
{
    /// <summary>
    /// O papel do ERP: cria o ComunicadorSefaz e chama o método indicado na linha de comando,
    /// imprimindo o retorno ou a mensagem da exceção.
    /// Opções: -t &lt;CodTransacao&gt; e -m (MonitoraExecucao).
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            ComunicadorSefaz vComunicador = new ComunicadorSefaz();
            List<string> vArgs = new List<string>(args);
            int vPos = vArgs.IndexOf("-t");
            if (vPos >= 0)
            {
                vComunicador.CodTransacao = int.Parse(vArgs[vPos + 1]);
                // The option and its value are removed together, and -m is removed too, so the
                // command always sits at position 0; for example, "-m ValidaInternet -t 5" leaves
                // just ValidaInternet.
                vArgs.RemoveRange(vPos, 2);
            }
            if (vArgs.Remove("-m"))
                vComunicador.MonitoraExecucao = true;
            // A position past the end gives "", so omitted trailing arguments reach the methods as
            // empty text instead of throwing; the "S" proxy default and the "no header file" test
            // depend on this.
            string P(int n) => n < vArgs.Count ? vArgs[n] : "";

            try
            {
                switch (P(0))
                {
                    case "PublicaCertificados":
                        Console.WriteLine(vComunicador.PublicaCertificados());
                        break;
                    case "ManipulaCertificado":
                        Console.WriteLine(vComunicador.ManipulaCertificado(P(1), P(2), P(3), P(4)));
                        break;
                    case "ValidaCertificado":
                        Console.WriteLine(vComunicador.ValidaCertificado(P(1)));
                        break;
                    case "ValidaInternet":
                        Console.WriteLine(vComunicador.ValidaInternet());
                        break;
                    case "ValidaSEFAZ":
                        Console.WriteLine(vComunicador.ValidaSEFAZ(P(1), P(2), P(3) == "" ? "S" : P(3), P(4), P(5), P(6)));
                        break;
                    case "EnviaXMLSefaz":
                        // The body file is required, and an empty third argument passes "" as the
                        // header instead of reading a file. The signing flag is true only for
                        // exactly "S", and a version that does not parse ends with exit code 1.
                        Console.WriteLine(vComunicador.EnviaXMLSefaz(int.Parse(P(1)), File.ReadAllText(P(2)), P(3) == "" ? "" : File.ReadAllText(P(3)),
                            P(4), P(5), P(6), P(7), P(8) == "S", int.Parse(P(9)), P(10) == "" ? "S" : P(10), P(11), P(12), P(13)));
                        Console.WriteLine(vComunicador.XMLAssinado);
                        break;
                    default:
                        Console.WriteLine("Uso: Exemplo.exe [-t CodTransacao] [-m] PublicaCertificados | ManipulaCertificado <I|D> <arquivo> <senha> <subject> | " +
                                          "ValidaCertificado <subject> | ValidaInternet | ValidaSEFAZ <subject> <url> [S|N proxy usuario senha] | " +
                                          "EnviaXMLSefaz <processo> <arquivo body> <arquivo header|\"\"> <secretaria> <url> <dir schema|\"\"> <subject> <S|N assina> <versao> [S|N proxy usuario senha]");
                        return 2;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
