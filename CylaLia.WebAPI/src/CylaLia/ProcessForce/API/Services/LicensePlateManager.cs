using System.Collections.Concurrent;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.ProcessForce.API.Services
{
    /// The licence plates of manufacturing order lines: one per item, order and line, holding the batches or serials picked for it.
    public class LicensePlateManager
    {
        public static LicensePlateManager Manager { get; } = new LicensePlateManager();

        private readonly ConcurrentDictionary<string, LicensePlate> plates = new ConcurrentDictionary<string, LicensePlate>();

        /// The plate of that order line (made empty on first use).
        public LicensePlate getMorLineLicensePlate(string itemCode, int morDocEntry, int lineNum) =>
            plates.GetOrAdd($"{itemCode}\u0001{morDocEntry}\u0001{lineNum}", _ =>
            {
                var plate = new LicensePlate();
                plate["ItemCode"] = itemCode;
                plate["MorDocEntry"] = morDocEntry;
                plate["LineNum"] = lineNum;
                return plate;
            });
    }
}
