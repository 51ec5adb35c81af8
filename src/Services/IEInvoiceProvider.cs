using System.Threading.Tasks;
using BelvoRo.Data;

namespace BelvoRo.Services
{
    /// <summary>Bir e-Fatura/e-Arşiv entegratör provider'ının ortak kontratı.</summary>
    public interface IEInvoiceProvider
    {
        string Name { get; }
        Task<SendResult> TestAsync();
        /// <summary>
        /// The UBL XML is passed already built; the provider only sends it.
        /// </summary>
        Task<SendResult> SendInvoiceAsync(Document doc, Party party, string ublXml);
        /// <summary>
        /// Null means the lookup gave no answer, unlike a result with EInvoice false.
        /// </summary>
        Task<(bool EInvoice, string? Alias)?> QueryUserAsync(string vknTckn);
    }
}
