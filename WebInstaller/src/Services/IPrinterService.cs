/*
 * Declares printer operations keyed by printer or model name: duplex, status monitor and other
 * settings, test page, default printer and client tool actions. Methods with an out errorMessage
 * report their error text through it, alongside the bool or short result.
 */
namespace WebInstaller.Services
{
    public interface IPrinterService
    {
        short GetPrinterDuplex(string sPrinterName, out string errorMessage);
        uint PrintTestPage(string modelName);
        void SetPrinterAsDefault(string modelName);
        bool SetPrinterDuplex(string sPrinterName, int nDuplexSetting, out string errorMessage);
        bool SetPrinterDuplexGlobal(string sPrinterName, int nDuplexSetting, out string errorMessage);
        bool SetStatusMonitor(string sPrinterName, int nMonitorSetting, out string errorMessage);
        bool SetChinaRed(string sPrinterName, out string errorMessage);
        void OpenClientTool(string modelName);

        void SetWifiSetup(string modelName, string clientToolDir);
    }
}
