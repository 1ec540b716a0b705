/*
 * Calls the private IsEmailValid through reflection, checking that a hyphen in a later domain
 * label passes and an underscore fails.
 */
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace xScan.Tests
{
    public class SendMessageViewModelTests
    {
        [Fact]
        public void MailAddressWithAHyphenInALaterDomainLabelIsValid()
        {
            // No constructor runs, so IsEmailValid is tested on its own.
            object viewModel = FormatterServices.GetUninitializedObject(typeof(SendMessageViewModel));
            MethodInfo isEmailValid = typeof(SendMessageViewModel).GetMethod("IsEmailValid", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.True((bool)isEmailValid.Invoke(viewModel, new object[] { "max@mail.muster-firma.de" }));
            Assert.False((bool)isEmailValid.Invoke(viewModel, new object[] { "max@muster_firma" }));
        }
    }
}
