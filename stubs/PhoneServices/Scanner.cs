// Stand-in for ZXing.Net.Mobile (not served). The camera is a device: Scan returns a ZXing.Result
// whose text is the next line of standard input.
using System.Collections.Generic;
using System.Threading.Tasks;
using ZXing;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class MobileBarcodeScanner
    {
        public bool UseCustomOverlay { get; set; }

        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            System.Console.WriteLine("[scanner] waiting for a code");
            string text = System.Console.In.ReadLine();
            var format = options?.PossibleFormats?.Count > 0 ? options.PossibleFormats[0] : BarcodeFormat.QR_CODE;
            return Task.FromResult(text == null ? null : new Result(text, null, null, format));
        }
    }
}
