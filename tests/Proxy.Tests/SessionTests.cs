/*
 * Checks the in-memory Session store. A user's first session reports NewUser, and deleting that
 * user's last session reports LastSessionForUser. Unknown ids give null, while a duplicate session
 * id raises a WebException whose Data carries a status code of 405. Each test builds its own
 * Session, so no state passes between them.
 */
using System.Net;
using ModuleBase;
using SessionLogic;
using Xunit;

namespace Proxy.Tests
{
    public class SessionTests
    {
        [Fact]
        public void SessionsAreAddedFoundAndRemovedPerUser()
        {
            var sessions = new Session();
            var first = sessions.PostSession(new SessionData("DIR", "anna", "s1"));
            // A second session for the same directory and user joins that user and is not reported
            // as new.
            var second = sessions.PostSession(new SessionData("DIR", "anna", "s2"));
            Assert.True(first.NewUser);
            Assert.False(second.NewUser);
            Assert.Equal("anna", sessions.GetSession("s2").UserId);
            Assert.Equal(2, sessions.GetUser(new BaseUser("DIR", "anna")).Length);

            Assert.False(sessions.DeleteSession("s1").LastSessionForUser);
            Assert.True(sessions.DeleteSession("s2").LastSessionForUser);
            Assert.Null(sessions.GetSession("s2"));
            // A second delete of the same id returns null instead of throwing.
            Assert.Null(sessions.DeleteSession("s2"));
            // Once the last session is gone, the user counts as new again.
            Assert.True(sessions.PostSession(new SessionData("DIR", "anna", "s3")).NewUser);
        }

        [Fact]
        public void ADuplicateSessionIdIsRefusedWith405()
        {
            var sessions = new Session();
            sessions.PostSession(new SessionData("DIR", "anna", "s1"));
            // The id is refused even though it belongs to a different user.
            var error = Assert.Throws<WebException>(() => sessions.PostSession(new SessionData("DIR", "bert", "s1")));
            Assert.Equal(405, error.Data["StatusCode"]);
        }

        [Fact]
        public void DeletingAUserEndsAllItsSessions()
        {
            var sessions = new Session();
            sessions.PostSession(new SessionData("DIR", "anna", "s1"));
            sessions.PostSession(new SessionData("DIR", "anna", "s2"));
            sessions.PostSession(new SessionData("DIR", "bert", "s3"));
            Assert.Equal(2, sessions.DeleteUser(new BaseUser("DIR", "anna")).Length);
            Assert.Equal(new[] { "s3" }, sessions.GetAllSessionIds());
            // Deleting a user with no sessions left returns null, not an empty array.
            Assert.Null(sessions.DeleteUser(new BaseUser("DIR", "anna")));
        }
    }
}
