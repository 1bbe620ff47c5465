using System.Text;

namespace OpenPop.Mime.Header
{
    /// <summary>
    /// A listing of the different types a Content-Transfer-Encoding can show up as.
    /// </summary>
    public enum ContentTransferEncoding
    {
        /// <summary>
        /// The Content-Transfer-Encoding is set to 7bit
        /// </summary>
        SevenBit,

        /// <summary>
        /// The Content-Transfer-Encoding is set to 8bit
        /// </summary>
        EightBit,

        /// <summary>
        /// The Content-Transfer-Encoding is set to quoted-printable
        /// </summary>
        QuotedPrintable,

        /// <summary>
        /// The Content-Transfer-Encoding is set to base64
        /// </summary>
        Base64,

        /// <summary>
        /// The Content-Transfer-Encoding is set to binary
        /// </summary>
        Binary
    }
}
