using System;
using MelmeTec.Profiles.Components;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks of a page on its own: its encode and decode, and its field rules.
    /// </summary>
    internal static class PageAssert
    {
        /// <summary>
        /// A copy decoded from the page's bytes encodes the same bytes again.
        /// </summary>
        internal static void RoundTrips(DataPage page)
        {
            var sent = new byte[8];
            page.Encode(sent);
            var resent = new byte[8];
            DataPage.CreateCopy(page).Encode(resent);

            Assert.Equal(sent, resent);
        }

        /// <summary>
        /// The page's field rules pass, or fail with an ArgumentException.
        /// </summary>
        internal static void Validates(DataPage page, bool valid)
        {
            var error = Record.Exception(page.Validate);

            Assert.Equal(valid ? null : typeof(ArgumentException), error?.GetType());
        }
    }
}
