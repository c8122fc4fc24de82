namespace DiversosCS
{
    /// <summary>
    /// Processos de envio às Secretarias; o valor de cada membro é o número do processo que o
    /// ERP informa em EnviaXMLSefaz.
    /// </summary>
    public enum TpcnEnvio
    {
        pnfeRecepcaoLoteNf = 1,
        pnfeConsultaNf = 2,
        pnfeRetRecepcao = 3,
        pnfeInutilizacaoNF = 5,
        pnfeStatusServicoNF = 6,
        pnfeConsultaCadastro = 7,
        pcteRecepcaoLote = 8,
        pcteConsultaCT = 9,
        pcteRetRecepcao = 10,
        pcteCancelamento = 11,
        pcteInutilizacao = 12,
        pcteStatusServico = 13,
        pnfeRecepcaoEvento = 20,
        pnfeConsultaNfeDest = 21,
        pnfeDownloadNF = 22,
        pmdfeRecepcaoLote = 24,
        pmdfeRetRecepcao = 25,
        pmdfeConsultaMDF = 26,
        pmdfeRecepcaoEvento = 27,
        pmdfeStatusServicoMDF = 28,
        pnfeDistDFeInteresse = 29,
        pcteRecepcaoOS = 34
    }
}
