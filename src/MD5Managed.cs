/*
 * MD5 as a HashAlgorithm (Silverlight had no MD5 class), handing the work on to the framework's
 * IncrementalHash.
 */
using System.Security.Cryptography;

namespace C1.Silverlight.PdfViewer
{
    internal class MD5Managed : HashAlgorithm
    {
        private IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

        public MD5Managed()
        {
            HashSizeValue = 128;
        }

        public override void Initialize()
        {
            // Drops any data appended since the last hash.
            _hash.Dispose();
            _hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _hash.AppendData(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            return _hash.GetHashAndReset();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hash.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
