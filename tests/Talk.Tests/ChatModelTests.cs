using System.Collections.ObjectModel;
using TALK;
using Xunit;

namespace Talk.Tests
{
    public class ChatModelTests
    {
        // The online and conversation lists find a row again by Contains/IndexOf, which use these
        // equalities: a profile is the same row only while its id, unread count and connection
        // state stay the same; a message is the same message by id alone.
        [Fact]
        public void ProfileAndMessageEqualityDecideListMembership()
        {
            var list = new ObservableCollection<profile> { new profile { id = "7", unread = "0", con = "1" } };
            Assert.Contains(new profile { id = "7", unread = "0", con = "1", pseudo = "other" }, list);
            Assert.DoesNotContain(new profile { id = "7", unread = "2", con = "1" }, list);
            Assert.DoesNotContain(new profile { id = "7", unread = "0", con = "0" }, list);

            var messages = new ObservableCollection<message> { new message { id = "42", msg = "a" } };
            Assert.Contains(new message { id = "42", msg = "b" }, messages);
            Assert.DoesNotContain(new message { id = "43", msg = "a" }, messages);
        }
    }
}
