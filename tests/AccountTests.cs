using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

/// <summary>Account 를 계정 서비스 대역에 붙여 본다 (첫 주소는 닫힌 포트라 늘 다음 주소로 넘어간다).</summary>
[Collection("account")]
public class AccountTests
{
    /// <summary>
    /// A fresh random login per call, so tests never collide with accounts made earlier in the same
    /// process. The '@' makes the service report it back as the email.
    /// </summary>
    static string NewLogin() => "u" + Guid.NewGuid().ToString("N")[..8] + "@mail.com";

    /// <summary>다른 컴퓨터에서 하듯 서비스에 바로 묻는다.</summary>
    static int Raw(string path, string? json = null)
    {
        using var h = new HttpClient();
        var r = json == null ? h.GetAsync(TestRoot.Service.Base + path).Result
                             : h.PostAsync(TestRoot.Service.Base + path, new StringContent(json)).Result;
        return (int)r.StatusCode;
    }

    [Fact]
    public void SignUpThenSignInAndResumeTheSavedLogin()
    {
        var id = NewLogin();
        // keep: true is what lets the fresh Account below find the saved login and resume it.
        new Account().Signup(id, "pass1", false, "panda", "bj1", keep: true);
        var saved = new Account();
        Assert.True(saved.HasSaved && saved.Auto);
        Assert.Equal(("ok", (string?)null), saved.Resume());
        Assert.Equal((id, "password"), (saved.Email, saved.LastMethod));
        var acc = new Account();
        acc.Login(id, "pass1", keep: false);
        Assert.Equal(id, acc.CardInfo().Email);
        Assert.Equal("무료", acc.CardInfo().Plan);
        // Logout clears the saved login even though this account signed in with keep: false.
        acc.Logout();
        Assert.False(new Account().HasSaved);
    }

    [Fact]
    public void WrongPasswordIsShownAsTheServiceSaysIt()
    {
        var id = NewLogin();
        new Account().Signup(id, "pass1", false, "panda", "", keep: false);
        var e = Assert.Throws<ApiError>(() => new Account().Login(id, "nope", false));
        Assert.Equal(("wrong_password", 401, "아이디 또는 비밀번호가 맞지 않아요."), (e.Code, e.Status, e.Message));
    }

    [Fact]
    public void UnreachableServiceIsOfflineAndTheNextBaseIsTried()
    {
        // The closed address is listed first, so every first call has to fail over to the live
        // service.
        Assert.Equal([TestRoot.Dead, TestRoot.Service.Base], AppInfo.ApiBases);
        AppInfo.ApiBase = TestRoot.Dead;
        Assert.NotEmpty(new Account().SnsProviders());          // 닫힌 주소를 건너 다음 주소로
        Assert.Equal(TestRoot.Service.Base, AppInfo.ApiBase);
        // Stopping the shared service would break other tests, which is why they share the
        // "account" collection and why it is restarted on the same base in finally.
        TestRoot.Service.Stop();
        try
        {
            Assert.Throws<OfflineException>(() => new Account().Login("x", "y", false));
            Assert.Empty(new Account().SnsProviders());           // 막히지 않은 호출은 던지지 않는다
            // When offline, Resume falls back to the "login" state instead of throwing.
            Assert.Equal("login", new Account().Resume().State);
        }
        finally { TestRoot.Service = new NORVIVO.Stubs.AccountService(TestRoot.Service.Base).Start(); }
    }

    [Fact]
    public void DeviceLockedRefusalThenLogoutForgetsTheSavedLogin()
    {
        var id = NewLogin();
        // pc-a and pc-b fill the two-device limit, so the Account's own device becomes a third one
        // and is refused.
        Assert.Equal(200, Raw("/v1/auth/signup", $$"""{ "login": "{{id}}", "password": "pass1", "device": "pc-a" }"""));
        Assert.Equal(200, Raw("/v1/auth/login", $$"""{ "login": "{{id}}", "password": "pass1", "device": "pc-b" }"""));
        var other = NewLogin();
        new Account().Signup(other, "pass1", false, "panda", "", keep: true);
        var acc = new Account();
        Assert.True(acc.HasSaved);
        // The refused login leaves the other account's saved login in place until Logout.
        var e = Assert.Throws<ApiError>(() => acc.Login(id, "pass1", true));
        Assert.Equal("device_locked", e.Code);
        acc.Logout();                                   // 로그인 창이 하듯 저장된 로그인을 지운다
        Assert.False(new Account().HasSaved);
        Assert.Equal(("login", (string?)null), new Account().Resume());
    }

    [Fact]
    public void SnsPollWaitsThenAsksForSignupThenSignsIn()
    {
        var acc = new Account();
        var start = acc.SnsStart("kakao", false);
        var state = Account.StrOf(start["state"])!;
        Assert.Equal("waiting", Account.StrOf(acc.SnsPoll(state)["status"]));
        var email = NewLogin();
        Assert.Equal(200, Raw($"/sns/consent?state={state}&email={email}"));
        Assert.Equal("signup_needed", Account.StrOf(acc.SnsPoll(state)["status"]));
        acc.SnsSignup(state, "kakao", false, "panda", "", keep: false);
        Assert.Equal("kakao", acc.LastMethod);
        Assert.Equal("kakao", ((JsonArray)acc.AccountInfo()["sns"]!)[0]!["provider"]!.GetValue<string>());

        // The same provider email is now linked to a user, so polling signs in directly with "ok".
        var again = new Account();
        var s2 = Account.StrOf(again.SnsStart("kakao", false)["state"])!;
        Assert.Equal(200, Raw($"/sns/consent?state={s2}&email={email}"));
        var r = again.SnsPoll(s2);
        Assert.Equal("ok", Account.StrOf(r["status"]));
        again.SnsFinish(r, "kakao", false);
        Assert.Equal(email, again.CardInfo().Email);
        Assert.Equal("expired", Assert.Throws<ApiError>(() => again.SnsPoll("nope")).Code);
    }
}
