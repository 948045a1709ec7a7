/*
 * Feeds hand-built installer JSON and exit codes to CompletionMessage and
 * RequireAutomaticCompletion. It checks which lines are added for each reported field, which codes
 * pass through on failure, which inputs count as invalid, and when an automatic run is accepted.
 */
using System;
using Xunit;

public class CompletionTests {
    /// <summary>
    /// launched is inserted unquoted so callers pass the JSON literals true or false, and more is
    /// spliced in before the closing brace, so it must begin with a comma.
    /// </summary>
    private static string Installed(string launched, string shortcut, string native, string more = "") {
        return "{\"status\":\"INSTALLED\",\"launched\":" + launched + ",\"shortcut\":\"" + shortcut + "\",\"native\":\"" + native + "\"" + more + "}";
    }

    /// <summary>
    /// Returns the thrown SetupFailure's Message, which carries the failure code.
    /// </summary>
    private static string Refusal(Action action) { return Assert.Throws<SetupFailure>(action).Message; }

    [Fact]
    public void CompletionMessageAddsALineForEachResult() {
        // A launched install with a created shortcut and a registered native host yields just two
        // lines.
        Assert.Equal("설치를 마쳤어요. 열린 셀로나에서 로그인해 주세요.\n바탕화면의 셀로나 아이콘으로 다시 열 수 있어요.", BootstrapCore.CompletionMessage(Installed("true", "CREATED", "REGISTERED"), 0));
        // Each optional outcome adds its own line in a fixed order: kept shortcut, kept Chrome
        // host, schedule NOTICE, failed start menu, then REPAIR_REQUIRED. launched false also
        // changes the first line.
        Assert.Equal("설치를 마쳤어요. 셀로나를 열어 로그인해 주세요.\n기존 바로가기는 그대로 뒀어요. 지금 열린 셀로나를 사용해 주세요.\n기존 Chrome 연결은 보존했어요. 첫 연결 확인 때 함께 바꿔요.\n자동 실행을 다시 켜 주세요\n시작 메뉴 바로가기를 만들지 못했어요. 바탕화면 바로가기로 열어 주세요.\n마무리 확인을 위해 설치 파일을 다시 실행해 주세요.",
            BootstrapCore.CompletionMessage(Installed("false", "KEPT_OTHER", "NATIVE_HOST_KEPT_OTHER", ",\"schedule\":\"NOTICE\",\"startMenu\":\"FAILED\",\"postInstall\":\"REPAIR_REQUIRED\""), 0));
    }

    [Fact]
    public void CompletionMessageRefusesFailedAndInvalidResults() {
        // A recognised failure code is passed through, while an unknown one such as DISK_ON_FIRE
        // collapses to APP_INSTALL_FAILED.
        Assert.Equal("TARGET_NOT_EMPTY", Refusal(() => BootstrapCore.CompletionMessage("{\"status\":\"FAILED\",\"code\":\"TARGET_NOT_EMPTY\"}", 1)));
        Assert.Equal("APP_INSTALL_FAILED", Refusal(() => BootstrapCore.CompletionMessage("{\"status\":\"FAILED\",\"code\":\"DISK_ON_FIRE\"}", 1)));
        string launched = Installed("true", "CREATED", "REGISTERED");
        // Invalid cases are non-JSON text, valid JSON padded past 4096 characters with spaces,
        // INSTALLED with exit code 1, an unknown native value and an unknown shortcut value.
        foreach (var result in new[] { Tuple.Create("installed", 0), Tuple.Create(launched + new string(' ', 4097), 0), Tuple.Create(launched, 1), Tuple.Create(Installed("true", "CREATED", "OTHER"), 0), Tuple.Create(Installed("true", "OTHER", "REGISTERED"), 0) })
            Assert.Equal("INSTALL_RESULT_INVALID", Refusal(() => BootstrapCore.CompletionMessage(result.Item1, result.Item2)));
    }

    [Fact]
    public void AutomaticCompletionNeedsALaunchedSetupWithoutRepair() {
        // Passing means not throwing, because the method returns nothing.
        BootstrapCore.RequireAutomaticCompletion(Installed("true", "CREATED", "REGISTERED"), 0);
        Assert.Equal("APP_INSTALL_FAILED", Refusal(() => BootstrapCore.RequireAutomaticCompletion(Installed("false", "CREATED", "REGISTERED"), 0)));
        Assert.Equal("APP_INSTALL_FAILED", Refusal(() => BootstrapCore.RequireAutomaticCompletion(Installed("true", "CREATED", "REGISTERED", ",\"postInstall\":\"REPAIR_REQUIRED\""), 0)));
    }
}
