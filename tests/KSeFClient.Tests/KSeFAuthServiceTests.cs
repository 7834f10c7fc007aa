/*
 * Checks token login, refresh and session termination in KSeFAuthService against the shared stub,
 * reading results both from the returned KSeFAuthResult and from AppState's config.
 */
using KSeFClient.Infrastructure;
using Xunit;

namespace KSeFClient.Tests
{
    [Collection("Stub")]
    public class KSeFAuthServiceTests
    {
        private readonly StubFixture _stub;

        public KSeFAuthServiceTests(StubFixture stub)
        {
            _stub = stub;
        }

        [Fact]
        public void IssuedTokenLogsInAndRefreshGivesANewAccessToken()
        {
            // The token is issued for the same NIP that logs in.
            var result = _stub.Login("1111111111", _stub.IssueToken("1111111111"));

            Assert.True(result.Success, result.ErrorMessage);
            var config = AppState.Instance.Config;
            Assert.Equal(result.AccessToken, config.AccessToken);
            // The stub grants a 900-second lifetime.
            Assert.Equal(900, result.ExpiresIn);
            Assert.True(_stub.Auth.IsTokenValid());

            string first = config.AccessToken;
            var refreshed = _stub.Auth.RefreshToken();

            Assert.True(refreshed.Success, refreshed.ErrorMessage);
            // A refresh must replace the access token stored in the config, not just report
            // success.
            Assert.NotEqual(first, config.AccessToken);
            Assert.True(_stub.Auth.IsTokenValid());
        }

        [Fact]
        public void ForeignOrUnknownTokenIsRefusedWithTheServersMessage()
        {
            // A token issued for another NIP is refused with error code "450", and the server's
            // message is passed through.
            var foreign = _stub.Login("2222222222", _stub.IssueToken("3333333333"));
            Assert.False(foreign.Success);
            Assert.Equal("450", foreign.ErrorCode);
            Assert.Contains("kontekstu", foreign.ErrorMessage);

            // A well-formed token the server never issued.
            var unknown = _stub.Login("2222222222", "20260101-EC-0000000000-0000000000-00|nip-2222222222|00");
            Assert.False(unknown.Success);
            Assert.Contains("błędnego tokenu", unknown.ErrorMessage);
        }

        [Fact]
        public void TerminateSessionEndsTheTokensOnTheServer()
        {
            _stub.LoginAs("4444444444");
            // The refresh token is saved first because termination clears the stored tokens.
            string refresh = AppState.Instance.Config.RefreshToken;

            Assert.True(_stub.Auth.TerminateSession());
            Assert.Equal("", AppState.Instance.Config.AccessToken);

            // Restoring the old refresh token shows the server, not just the local config,
            // invalidated it.
            AppState.Instance.Config.RefreshToken = refresh;
            Assert.False(_stub.Auth.RefreshToken().Success);
        }
    }
}
