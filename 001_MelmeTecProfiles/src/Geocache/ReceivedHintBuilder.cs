/*
 * Reassembles a hint text from consecutive received hint pages and reports the result through
 * three events. ReceiveMessage starts a build on the first hint page, appends each page's six
 * bytes decoded as UTF-8, notes page numbers skipped in a gap, and finishes when a page's last
 * byte is zero. A finished build raises success, or partial success with the skipped numbers if
 * any gap was seen; any non-hint message during a build raises failure with the text so far. Every
 * outcome resets all state for the next hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelmeTec.Profiles.Geocache
{
    public class ReceivedHintBuilder
    {
        #region Fields

        private bool inProgress;
        private bool isPartial;
        private byte lastReceivedPageNumber;
        private byte startPageNumber;
        private List<byte> missedPageNumbers;
        private StringBuilder hintBuilder;
        #endregion Fields

        #region Properties

        private string Hint
        {
            get
            {
                return hintBuilder.ToString();
            }
        }

        /// <summary>
        /// Events start with empty delegates so they can be raised without a null check.
        /// </summary>
        public event Action<string> HintBuildSuccess = delegate { };
        public event Action<string, byte[]> HintBuildPartialSuccess = delegate { };
        public event Action<string> HintBuildFailure = delegate { };

        #endregion 

        #region Constructors / Initialization

        public ReceivedHintBuilder()
        {
            hintBuilder = new StringBuilder();
            inProgress = false;
            isPartial = false;
            missedPageNumbers = new List<byte>();
        }

        #endregion Constructors / Initialization

        #region Methods

        public void ReceiveMessage(byte[] rxBuffer)
        {
            // Any other message ends a build in progress as a failure; outside a build it is
            // ignored.
            if (!IsHintPage(rxBuffer))
            {
                if (inProgress)
                {
                    HintFailure();
                }
                return;
            }

            byte[] data = new byte[6];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = rxBuffer[2 + i];
            }

            if (inProgress)
            {
                // A repeat of the page just received adds nothing.
                if (rxBuffer[0] == lastReceivedPageNumber)
                {
                    return;
                }
                // If the new number is lower than the last one, the difference is not 1 either, so
                // the loop adds nothing but the build is still marked partial.
                if (rxBuffer[0] - lastReceivedPageNumber != 1)
                {
                    // Adds every number strictly between the last and new page, highest first:
                    // after page 3, page 6 adds 5 and 4.
                    for (byte i = (byte)(rxBuffer[0] - 1); i > lastReceivedPageNumber; i--)
                    {
                        missedPageNumbers.Add(i);
                    }
                    isPartial = true;
                    // The page that arrived after the gap is appended, and the build goes on
                    // from it.
                    lastReceivedPageNumber = rxBuffer[0];
                }
                else
                {
                    lastReceivedPageNumber = rxBuffer[0];
                }
            }

            else
            {
                FirstHintMessageReceived(rxBuffer[0]);
            }

            hintBuilder.Append(Encoding.UTF8.GetString(data));

            // A zero in the sixth byte marks the final page, so a hint of exactly six bytes is
            // followed by a page of zeros.
            if (data[data.Length - 1] == 0)
            {
                if (isPartial)
                {
                    HintPartialSuccess();
                }
                else
                {
                    HintSuccess();
                }
            }
        }

        private bool IsHintPage(byte[] rxBuffer)
        {
            // A hint page has a number from 2 to 31 and data ID 2, the Hint value of
            // ProgrammableData.ID.
            if (rxBuffer[0] >= 2 &&
                rxBuffer[0] <= 31 &&
                rxBuffer[1] == 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records the first page so later page numbers are compared against it.
        /// </summary>
        private void FirstHintMessageReceived(byte firstPageNumber)
        {
            startPageNumber = firstPageNumber;
            lastReceivedPageNumber = firstPageNumber;
            inProgress = true;
        }

        private void RemoveNullChars()
        {
            // Strips the zero padding that the last page decodes to, from the end only.
            while (hintBuilder.Length > 0 && hintBuilder[hintBuilder.Length - 1] == 0)
            {
                hintBuilder.Remove(hintBuilder.Length - 1, 1);
            }
        }

        private void HintSuccess()
        {
            RemoveNullChars();
            HintBuildSuccess(Hint);
            Reset();
        }

        private void HintPartialSuccess()
        {
            RemoveNullChars();
            HintBuildPartialSuccess(Hint, missedPageNumbers.ToArray());
            Reset();
        }

        private void HintFailure()
        {
            // Failure still passes the untrimmed text gathered so far.
            HintBuildFailure(Hint);
            Reset();
        }

        private void Reset()
        {
            inProgress = false;
            isPartial = false;
            startPageNumber = 0;
            lastReceivedPageNumber = 0;
            hintBuilder.Clear();
            missedPageNumbers.Clear();
        }


        #endregion Methods
    }
}
