/*
 * Looks up each label by key in a table of Korean and English pairs, with one static flag picking
 * the half. Load sets the flag from lang.txt in the settings folder, T reads it on every call, and
 * Toggle flips it, writes it back and raises Changed. Any code that shows text from T needs to
 * re-read it after Changed to follow a switch.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DALTAVIO.Core;

/// <summary>
/// The labels and messages of both windows in Korean and English. The choice is kept in the settings folder so the
/// next start opens in the same language.
/// </summary>
public static class Lang
{
    /// <summary>
    /// False means Korean, and it starts false, so T gives Korean until Load or Toggle sets it.
    /// </summary>
    private static bool _english;

    /// <summary>
    /// Raised after every Toggle, even when the file could not be written; a handler that calls T
    /// then gets the new language.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Resolved through SettingsDir on each use, which creates the folder when it does not exist
    /// yet.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.SettingsDir, "lang.txt");

    /// <summary>
    /// LangSwitch holds the name of the other language, so a button labelled with it names the
    /// language Toggle switches to; the {0} in UpdateAvailable is filled in by string.Format.
    /// </summary>
    private static readonly Dictionary<string, (string ko, string en)> Texts = new()
    {
        ["About"] = ("정보", "About"),
        ["Account"] = ("계정", "Account"),
        ["AppTitle"] = ("유동vpn", "유동vpn (Dynamic VPN)"),
        ["AutoLogin"] = ("자동 로그인", "Auto login"),
        ["Cancelled"] = ("취소되었습니다", "Cancelled"),
        ["Cancelling"] = ("취소 중...", "Cancelling..."),
        ["CheckUpdate"] = ("업데이트 확인", "Check for updates"),
        ["CleaningOrphanTunnel"] = ("남은 터널 정리 중...", "Cleaning up stale tunnels..."),
        ["ConnFail"] = ("연결 실패", "Connection failed"),
        ["ConnSlow"] = ("연결이 지연되고 있습니다", "Connecting is taking longer than usual"),
        ["ConnTime"] = ("연결 시간", "Connected for"),
        ["Connect"] = ("연결", "Connect"),
        ["Connected"] = ("연결됨", "Connected"),
        ["Connecting"] = ("연결 중...", "Connecting..."),
        ["DaysLeft"] = ("남은 기간", "Days left"),
        ["DaysUnit"] = ("일", " days"),
        ["Disconnect"] = ("연결 해제", "Disconnect"),
        ["Disconnected"] = ("연결 안 됨", "Disconnected"),
        ["Disconnecting"] = ("연결 해제 중...", "Disconnecting..."),
        ["Expire"] = ("만료일", "Expires"),
        ["Extend"] = ("기간 연장", "Extend"),
        ["InstallingNet"] = ("네트워크 구성 요소 설치 중...", "Installing network components..."),
        ["Ip"] = ("IP", "IP"),
        ["LangSwitch"] = ("English", "한국어"),
        ["List"] = ("목록", "List"),
        ["LoggingIn"] = ("로그인 중...", "Signing in..."),
        ["Login"] = ("로그인", "Sign in"),
        ["LoginFailed"] = ("로그인 실패", "Sign-in failed"),
        ["Logout"] = ("로그아웃", "Sign out"),
        ["Menu"] = ("메뉴", "Menu"),
        ["NeedCredentials"] = ("아이디와 비밀번호를 입력하세요", "Enter your username and password"),
        ["NoServer"] = ("사용 가능한 서버가 없습니다", "No server available"),
        ["OrphanTunnelCleaned"] = ("남은 터널을 정리했습니다", "Stale tunnels removed"),
        ["Password"] = ("비밀번호", "Password"),
        ["ProductSuper"] = ("슈퍼", "Super"),
        ["Protocol"] = ("프로토콜", "Protocol"),
        ["Remember"] = ("비밀번호 저장", "Remember me"),
        ["RepairNetwork"] = ("네트워크 복구", "Repair network"),
        ["RepairNetworkConfirm"] = ("VPN 터널을 정리하고 DNS 캐시를 비웁니다. 계속할까요?",
            "This removes VPN tunnels and flushes the DNS cache. Continue?"),
        ["RepairNetworkDone"] = ("네트워크 복구가 끝났습니다", "Network repair finished"),
        ["RepairingNetwork"] = ("네트워크 복구 중...", "Repairing network..."),
        ["RouteConflict"] = ("다른 VPN이 기본 경로를 사용 중입니다. 그래도 연결할까요?",
            "Another VPN carries the default route. Connect anyway?"),
        ["SelectServer"] = ("서버 선택", "Server"),
        ["ServiceStatus"] = ("서비스 상태", "Service status"),
        ["Stop"] = ("취소", "Cancel"),
        ["Support"] = ("문의는 홈페이지 고객센터를 이용해 주세요", "For help, contact support on our website"),
        ["Username"] = ("아이디", "Username"),
        ["Version"] = ("버전", "Version"),
        ["UpdateAvailable"] = ("새 버전 {0}이(가) 있습니다. 지금 내려받을까요?",
            "Version {0} is available. Download it now?"),
        ["UpToDate"] = ("최신 버전입니다", "You have the latest version"),
        ["UpdateFailed"] = ("업데이트를 확인하지 못했습니다", "Could not check for updates"),
    };

    /// <summary>Reads the saved choice; Korean when none was saved or the file cannot be read.</summary>
    public static void Load()
    {
        // Only the exact text "en" after trimming selects English: "en\n" gives English, while
        // "EN", "ko", an empty file or other text gives Korean.
        try { _english = File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "en"; }
        catch { _english = false; }
    }

    /// <summary>
    /// An unknown key comes back as the key itself, so T("Foo") shows "Foo" instead of throwing.
    /// </summary>
    public static string T(string key) =>
        Texts.TryGetValue(key, out var t) ? (_english ? t.en : t.ko) : key;

    public static void Toggle()
    {
        _english = !_english;
        // A failed write is swallowed: the switch still holds for this run, but the next Load
        // reads the older saved value.
        try { File.WriteAllText(FilePath, _english ? "en" : "ko"); }
        catch { }
        // Raised last, after both the flag and the file, so handlers already see the new language.
        Changed?.Invoke();
    }
}
