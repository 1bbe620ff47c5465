/*
 * Gathers the settings of a signature in one COM-visible object: the pages it goes on, the text
 * details shown and their fonts, whether each detail is visible, and how an image is placed. It
 * holds no logic. Every string defaults to "" and every flag to false. rectangle stays null until
 * a caller sets it, as the example and the tests do.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFStamp.Parameters
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ClassParameters
    {
        /// <summary>
        /// On a 4-page file the tests expect First to sign page 1, Last page 4, Both pages 1 and 4,
        /// and All every page.
        /// </summary>
        public enum SigOnPage
        {
            First,
            Last,
            Both,
            All,
            /// <summary>
            /// Customize takes its pages from sigOnPageCustomizeNo. The tests expect "9" on 4 pages
            /// to give page 4, and "1,3-4" to give 1, 3 and 4.
            /// </summary>
            Customize
        }

        public enum imgAlign
        {
            Left,
            Center,
            Right
        }

        public enum imgPosition
        {
            AutoFit,
            Stretch,
            ActualSize
        }

        /// <summary>
        /// First applies unless a caller picks another mode.
        /// </summary>
        public SigOnPage sigOnPage = SigOnPage.First;

        // "3", "1,3" or "2-4"
        public String sigOnPageCustomizeNo = "";

        public String Reason = "";

        public String Contact = "";

        public String Location = "";

        public String SignatureHeading = "";

        public String ImagePath = "";

        // Font settings, "font|size"
        public String _CerNameFont = "";

        /// <summary>
        /// These detail fonts share the "font|size" form; the tests pass "Helvetica|6".
        /// </summary>
        public String _serialno = "";

        public String _date = "";

        public String _reason = "";

        public String _location = "";

        public String _contact = "";

        public String _distName = "";

        /// <summary>
        /// isVisibleSign is the master switch for a drawn signature. The test that shows every
        /// detail sets it together with each isVisible flag below.
        /// </summary>
        public Boolean isVisibleSign = false;

        public Boolean isVisibleCertificateName = false;

        public Boolean isVisibleSerialNo = false;

        public Boolean isVisibleDate = false;

        public Boolean isVisibleTime = false;

        public Boolean isVisibleReason = false;

        public Boolean isVisibleLocation = false;

        public Boolean isVisibleContact = false;

        public Boolean isVisibleDistinguishedName = false;

        public Boolean isVisibleBackImage = false;

        public Boolean isImageAsBackground = false;

        /// <summary>
        /// The corners are given as lower-left x, lower-left y, upper-right x and upper-right y, in
        /// points.
        /// </summary>
        public iTextSharp.text.Rectangle rectangle;

        public imgAlign ImageAlign = imgAlign.Left;

        public imgPosition ImagePosition = imgPosition.AutoFit;
    }
}
