/*
 * Supplies the interface text (labels, tips, status messages, mail text and log lines) as static
 * properties that choose their wording when they are read. Init turns a raw setting into one of
 * four language codes. Nearly every property then passes a Chinese and an English literal to T. T
 * returns the Chinese for zh and the English for en. For de or es it looks the English literal up
 * in a per-language map and falls back to English when there is no entry. A few properties return
 * fixed text without calling T, and DayShort routes a weekday to the abbreviation properties, so
 * its result follows the current code too.
 */
namespace PgBackup.Services;

/// <summary>界面语言：简体中文为默认。</summary>
public static class Lang
{
    /// <summary>
    /// Starts as zh, so a property read before Init runs, or when Init is never called, returns the
    /// Chinese literal. The setter is private, so Init is the only way to change the code. Each
    /// getter below calls T on every read, so a string read before a change keeps its old language.
    /// </summary>
    public static string Code { get; private set; } = "zh";
    /// <summary>
    /// True only for the exact value zh. Init always stores a lowercase code, so German and Spanish
    /// make this false just as English does; callers cannot use it to mean "not English".
    /// </summary>
    public static bool IsZh => Code == "zh";

    /// <summary>
    /// Reduces a stored setting to one of the four supported codes. Null counts as zh, the value is
    /// lowercased, and only en, de and es are kept as they are. For example, Init("ES") sets es,
    /// Init("en-GB") sets zh because the region suffix makes it a different string, and Init(null)
    /// sets zh. Nothing stops a second call, and later reads then follow the new code.
    /// </summary>
    public static void Init(string? code)
    {
        // The null coalescing runs before ToLowerInvariant, so the method is never called on null.
        // Invariant lowercasing gives the same result whatever the machine's current culture is,
        // so "EN" and "De" match on any system.
        string c = (code ?? "zh").ToLowerInvariant();
        // The or-pattern compares whole constant strings. A value with surrounding whitespace or a
        // region part is not trimmed or split and ends up as zh.
        Code = c is "en" or "de" or "es" ? c : "zh";
    }

    /// <summary>
    /// Chooses between the two literals on every property read. For zh it returns the Chinese
    /// literal. For de and es it uses the English literal as the key into LangDe.Map or LangEs.Map,
    /// returning the mapped text or, without an entry, the English literal. For en and any other
    /// value it returns English. The key is the exact English text, including leading or trailing
    /// spaces, glyphs and punctuation. Editing an English literal therefore gives it a new key, and
    /// German or Spanish users see English until the map holds the new text. Properties with
    /// identical English text share one translation.
    /// </summary>
    private static string T(string zh, string en) => Code switch
    {
        "zh" => zh,
        "de" => LangDe.Map.TryGetValue(en, out var d) ? d : en,
        "es" => LangEs.Map.TryGetValue(en, out var s) ? s : en,
        _ => en,
    };

    // ---------------- 顶层 / 托盘 ----------------
    public static string AppTitle => T("JT DBVault - 数据库备份工具", "JT DBVault - Database Backup Tool");
    /// <summary>
    /// {0} and {1} sit next to each other with no separator, so the second value is appended
    /// directly after the first. Both variants keep the same placeholder order.
    /// </summary>
    public static string AppTitleVer => T("JT DBVault v{0}{1} - 数据库备份工具", "JT DBVault v{0}{1} - Database Backup Tool");
    public static string Jobs => T("作业", "Jobs");
    /// <summary>
    /// The play glyph and the two spaces after it belong to both the displayed text and the de/es
    /// lookup key. MenuRunNow below has different English text, so it is translated separately.
    /// </summary>
    public static string RunNow => T("▶  立即运行", "▶  Run Now");
    public static string Settings => T("设置", "Settings");
    public static string Actions => T("操作", "Actions");
    public static string Cancel => T("取消", "Cancel");
    public static string Close => T("关闭", "Close");
    public static string SaveClose => T("保存并关闭", "Save & Close");
    public static string Browse => T("浏览…", "Browse…");
    public static string Open => T("打开", "Open");
    public static string Add => T("添加", "Add");
    public static string Reload => T("重新加载", "Reload");
    public static string Test => T("测试", "Test");
    public static string TestConnection => T("测试连接", "Test Connection");

    /// <summary>
    /// The English variant here is Chinese text. In English mode the tip offers Chinese, and in
    /// Chinese mode it offers English. For de or es, T uses the Chinese string as the key and,
    /// without a map entry, shows it unchanged.
    /// </summary>
    public static string SwitchLangTip => T("Switch to English", "切换为中文");
    /// <summary>
    /// Same swap for the short caption: zh shows EN and en shows 中文, so the button always names the
    /// other of the two built-in languages.
    /// </summary>
    public static string SwitchLangBtn => T("EN", "中文");

    public static string MenuJob => T("作业", "Job");
    public static string MenuTools => T("工具", "Tools");
    public static string MenuHelp => T("帮助", "Help");
    public static string MenuNewJob => T("新建作业", "New Job");
    /// <summary>
    /// The English text here is "Run Now" without the play glyph and spacing of RunNow, so the two
    /// are separate keys and can get different translations.
    /// </summary>
    public static string MenuRunNow => T("立即运行", "Run Now");
    public static string MenuExit => T("退出", "Exit");
    public static string MenuOpenConfig => T("打开配置目录…", "Open config folder…");
    public static string MenuSettings => T("设置…", "Settings…");
    public static string MenuAbout => T("关于…", "About…");
    public static string MenuSupport => T("支持", "Support");
    public static string MenuLicense => T("许可证…", "License…");
    public static string LicenseTitle => T("许可证", "License");
    /// <summary>
    /// ActivatedBtn carries a check-mark glyph after the word in both variants. The glyph is part
    /// of its English key, so it differs from ActivateBtn's key only by that suffix.
    /// </summary>
    public static string ActivateBtn => T("激活", "Activate");
    public static string ActivatedBtn => T("已激活 ✓", "Activated ✓");
    public static string MenuCheckUpdate => T("检查更新…", "Check for Updates…");
    public static string UpdateUrlLbl => T("更新源 URL", "Update feed URL");
    public static string UpdateUrlTip => T("指向 update.xml 的 HTTPS 地址；留空则禁用自动更新检查",
        "HTTPS URL of update.xml; leave empty to disable update checks");
    public static string MsgNoUpdateUrl => T("尚未配置更新源 URL（工具 → 设置）。", "Update feed URL not configured (Tools → Settings).");
    public static string MsgUpdateNone => T("当前已是最新版本（{0}）。", "You are running the latest version ({0}).");
    /// <summary>
    /// {0} and {1} are two versions, new first and current second, and {2} is a block of text set
    /// off by blank lines. The \n escapes put real line breaks into the message in both languages.
    /// </summary>
    public static string MsgUpdateAvail => T("发现新版本 {0}（当前 {1}）。\n\n{2}\n\n是否前往下载？",
        "A new version {0} is available (current {1}).\n\n{2}\n\nDownload now?");
    /// <summary>
    /// The :yyyy-MM-dd suffixes make {1} and {2} format items with a custom date pattern. Those two
    /// arguments are shown as zero-padded year-month-day with hyphens, whatever date order the
    /// current culture uses. {0} has no format and is printed as given. \n splits the message into
    /// its paragraphs.
    /// </summary>
    public static string MsgUpdateExpired => T("新版本 {0}（发布于 {1:yyyy-MM-dd}）超出您的更新有效期（{2:yyyy-MM-dd}）。\n续费维护后即可升级；当前版本可继续正常使用。\n\n现在查看续费选项吗？",
        "Version {0} (released {1:yyyy-MM-dd}) is outside your update period ({2:yyyy-MM-dd}).\nRenew maintenance to upgrade; your current version keeps working.\n\nView renewal options now?");
    public static string MsgUpdateFail => T("检查更新失败，请检查网络后重试。", "Update check failed. Please check your connection and try again.");
    /// <summary>
    /// Uses the same three placeholders in the same order as MsgUpdateAvail but ends with a
    /// different question. Its English text differs, so it is a separate de/es key.
    /// </summary>
    public static string MsgUpdateAutoAsk => T("发现新版本 {0}（当前 {1}）。\n\n{2}\n\n现在下载并自动安装吗？程序将在安装时关闭并自动完成升级。",
        "A new version {0} is available (current {1}).\n\n{2}\n\nDownload and install now? The app will close and update automatically.");
    /// <summary>
    /// {0} is followed by a literal percent sign, so the caller supplies only the number; 42 yields
    /// "Downloading update… 42%".
    /// </summary>
    public static string StUpdDownloading => T("正在下载更新… {0}%", "Downloading update… {0}%");

    /// <summary>
    /// Has the same English text as Settings, so in de and es both labels resolve to one
    /// translation even though they are separate properties.
    /// </summary>
    public static string SettingsTitle => T("设置", "Settings");
    public static string LanguageLbl => T("界面语言", "Language");
    /// <summary>
    /// Static note text only; nothing here rereads the language setting, which only Init applies.
    /// </summary>
    public static string SettingsNote => T("语言更改后需重启程序生效。", "Language changes take effect after restarting the app.");
    public static string LicenseKeyLbl => T("许可证密钥", "License key");
    public static string LicenseFree => T("当前版本：Free（免费版）", "Current edition: Free");
    /// <summary>
    /// Three placeholders in the same order in both variants. {2} sits inside parentheses, followed
    /// by the Chinese measure word for machines in zh and by "machine(s)" in English, so one string
    /// covers singular and plural.
    /// </summary>
    public static string LicenseStatusFmt => T("当前版本：{0} · 授权给 {1}（{2} 台）", "Current edition: {0} · licensed to {1} ({2} machine(s))");
    public static string LicenseUpdatesUntil => T("更新与支持至", "Updates & support until");
    public static string LicenseLifetime => T("终身", "lifetime");
    public static string LicenseKeyTip => T("粘贴购买后收到的 JTDB1- 开头的密钥；留空 = 免费版",
        "Paste the JTDB1- key you received after purchase; leave empty for the Free edition");
    public static string MsgLicenseInvalid => T("许可证密钥无效：请完整粘贴购买邮件中的密钥。",
        "Invalid license key: please paste the complete key from your purchase email.");
    public static string MsgLicenseOk => T("许可证已激活：{0}（重启后标题栏生效）。", "License activated: {0} (title bar updates after restart).");
    public static string MsgLicenseRevoked => T("您的许可证已被吊销（通常因为退款），软件已回退到免费版。如有疑问请联系 sales@solnelor.example。",
        "Your license has been revoked (typically after a refund). The app has reverted to the Free edition. Questions? sales@solnelor.example");
    /// <summary>
    /// {0} and {1} form a used/limit pair written as {0}/{1}; 3 and 3 give "(3/3 machines)". The
    /// contact text is part of the literal and of its de/es key.
    /// </summary>
    public static string MsgActLimit => T("激活数已用完（{0}/{1} 台）。如需换机请联系 support@solnelor.example 解绑。",
        "Activation limit reached ({0}/{1} machines). Contact support@solnelor.example to move a license.");
    public static string MsgActNoNet => T("无法连接激活服务器，请检查网络后重试（激活仅需联网一次）。",
        "Could not reach the activation server. Please check your connection and try again (activation requires internet only once).");
    public static string MsgActServer => T("激活服务器返回错误，请稍后重试或联系 support@solnelor.example。",
        "The activation server returned an error. Please try again later or contact support@solnelor.example.");
    /// <summary>
    /// {0} names the feature and {1} the edition to upgrade to. In the zh text {0} is embedded
    /// between Chinese characters with no spaces, while English puts it between words.
    /// </summary>
    public static string MsgLicFeature => T("当前版本不支持{0}功能，请升级到 {1} 及以上版本。",
        "The current edition does not include {0}; please upgrade to {1} or higher.");
    /// <summary>
    /// Only the message lives here. The 63-character limit and the allowed characters appear as
    /// text, and this class does not check any name against them.
    /// </summary>
    public static string MsgBadDbName => T("目标库名无效：须以字母或下划线开头，只能包含字母、数字、下划线和连字符，最长 63 个字符。",
        "Invalid target database name: it must start with a letter or underscore and may only contain letters, digits, underscores and hyphens (max 63 characters).");
    /// <summary>
    /// Zh quotes {0} with full-width curly quotes, while English uses straight double quotes
    /// escaped with backslashes in the C# literal. Both variants contain one placeholder.
    /// </summary>
    public static string MsgRestoreTargetDup => T("目标数据库 “{0}” 已被另一行使用：同一作业中多个恢复项写入同一目标库会相互覆盖，请改用其他目标库名。",
        "Target database \"{0}\" is already used by another row. Multiple items restoring into the same target database would overwrite each other; please choose a different target name.");
    /// <summary>
    /// {0} is the database cap and {1} the current edition name, in the same order in both
    /// variants. The bracketed level tag at the start is translated with the rest of the line.
    /// </summary>
    public static string LogLicDbLimit => T("[警告] 免费版最多备份 {0} 个数据库（当前版本：{1}），超出部分已跳过。升级请访问 solnelor.example",
        "[Warning] The Free edition backs up at most {0} databases (current: {1}); extra databases were skipped. Upgrade at solnelor.example");
    public static string LogLicDestSkip => T("[警告] 存储位置「{0}」超出当前版本（{1}）授权范围，已跳过。升级请访问 solnelor.example",
        "[Warning] Destination \"{0}\" is not included in the current edition ({1}) and was skipped. Upgrade at solnelor.example");
    public static string LogLicRestore => T("[错误] 恢复作业需要 Professional 及以上版本（当前：{0}）。升级请访问 solnelor.example",
        "[Error] Restore jobs require Professional or higher (current: {0}). Upgrade at solnelor.example");
    public static string NoteLicense => T("需要升级许可证", "License upgrade required");
    /// <summary>
    /// By the sentence wording, {0} is the engine the backup came from and {1} the engine of the
    /// target server. Swapping the arguments reverses the meaning in both languages.
    /// </summary>
    public static string MsgRestoreEngineMismatch => T("备份类型与目标不匹配：此备份来自 {0}，无法恢复到 {1} 服务器。请改用相同类型的目标连接。",
        "Backup type mismatch: this backup is from {0} and cannot be restored to a {1} server. Use a target connection of the same type.");
    /// <summary>
    /// Three placeholders: {0} identifies the item, {1} the source server version and {2} the
    /// target version, in the same order in both variants.
    /// </summary>
    public static string LogRestoreVerWarn => T("[警告] {0}：备份来自服务器版本 {1}，目标为 {2}，跨大版本恢复可能存在兼容性问题。",
        "[Warning] {0}: backup is from server version {1}, target is {2}; restoring across major versions may have compatibility issues.");
    /// <summary>
    /// The zh variant keeps the English word Trial before the Chinese text. {0} is the count of
    /// remaining days in both.
    /// </summary>
    public static string TrialTitleFmt => T("Trial · 试用剩 {0} 天", "Trial · {0} days left");
    public static string LicenseTrialFmt => T("当前版本：试用（全功能，剩 {0} 天）", "Current edition: Trial (all features, {0} days left)");
    /// <summary>
    /// The English variants of TrialBarFmt and TrialBarExpired end with a space and the Chinese
    /// ones do not. If other text is appended, it is separated by a gap in English and runs on
    /// directly in Chinese. The trailing space is also part of the de/es key.
    /// </summary>
    public static string TrialBarFmt => T("试用期还剩 {0} 天。", "Your trial ends in {0} days. ");
    public static string TrialBarExpired => T("试用已结束，当前为 Free 版。", "Your trial has ended; running the Free edition. ");
    public static string TrialBuyLink => T("购买许可证（30 天退款保证）", "Purchase a license (30-day money-back guarantee)");

    /// <summary>
    /// Multi-line text: \n breaks separate the title, the version line carrying {0}, an empty line
    /// and the feature sentence, in the same layout for both languages.
    /// </summary>
    public static string AboutText => T(
        "JT DBVault - 数据库备份工具\n版本 {0}\n\n支持 PostgreSQL、SQL Server、MySQL 的定时备份，本地文件夹与 FTP/FTPS/SFTP 多目的地存储。",
        "JT DBVault - Database Backup Tool\nVersion {0}\n\nScheduled backups for PostgreSQL, SQL Server and MySQL with local folder and FTP/FTPS/SFTP destinations.");

    // ---------------- 第 1 步（连接） ----------------
    public static string Step1Title => T("连接到 PostgreSQL 服务器 (SQL dump)", "Connect to PostgreSQL Server (SQL dump)");
    /// <summary>
    /// The step-one title has one property per database engine. Their English texts differ, so each
    /// is its own de/es key.
    /// </summary>
    public static string Step1TitleMssql => T("连接到 SQL Server 服务器 (原生备份)", "Connect to SQL Server (native backup)");
    public static string Step1TitleMySql => T("连接到 MySQL 服务器 (SQL dump)", "Connect to MySQL Server (SQL dump)");
    public static string Step2Title => T("选择数据库", "Select Databases");
    public static string Step3Title => T("将备份保存到所选位置", "Store backups in selected destinations");
    public static string Step4Title => T("计划备份", "Schedule backups");
    public static string Step4TitleRestore => T("计划恢复", "Schedule restore");
    public static string Step5Title => T("发送确认", "Send confirmation");
    /// <summary>
    /// The zh variant wraps {0} in full-width parentheses with no leading space. The English one
    /// adds a space before ASCII parentheses. Appending the result to a title reads naturally in
    /// each script: a value X becomes （X） in zh and " (X)" in English.
    /// </summary>
    public static string Step5TitleExtraFmt => T("（{0}）", " ({0})");

    public static string Hint1 => T("点击此按钮设置服务器连接", "Click this button to set up the server connection");
    public static string Hint2 => T("点击此按钮选择要备份的数据库", "Click this button to select databases to backup");
    public static string Hint4 => T("点击此按钮添加备份存储位置", "Click this button to add backup destinations");
    public static string RHintSource => T("点击右侧按钮选择备份来源", "Click here to select a backup source");
    public static string RHintItems => T("点击 + 添加要恢复的数据库", "Click + to add databases to restore");
    public static string RHintTarget => T("点击此按钮配置目标服务器", "Click here to configure the target server");
    public static string Hint5 => T("打开开关即可定时自动备份", "Turn on the switch to schedule automatic backups");

    public static string RetentionDays => T("保留天数", "Retention days");
    public static string DestRetentionNote => T("月/天均为 0 = 不清理", "Both 0 = keep forever");
    public static string AutoDeleteLbl => T("自动删除旧备份", "Auto delete old backups after");
    public static string MonthsUnit => T("月", "Months");
    public static string DaysUnit => T("天", "Days");
    public static string AdvancedLbl => T("高级设置", "Advanced settings");
    public static string SslModeLbl => T("SSL 模式", "SSL mode");
    public static string SslDefaultItem => T("默认 (prefer)", "Default (prefer)");
    public static string ConnTimeoutLbl => T("连接超时", "Connection timeout");
    /// <summary>
    /// The English unit is abbreviated to s while zh spells out seconds. Both carry the note that
    /// zero means the default, so the label explains the zero case itself.
    /// </summary>
    public static string SecondsUnit => T("秒（0 = 默认）", "s (0 = default)");
    public static string ExtraArgsLbl => T("pg_dump 附加参数", "Extra pg_dump arguments");
    /// <summary>
    /// The wildcard example is plain text; nothing in this class parses, splits or validates extra
    /// arguments.
    /// </summary>
    public static string ExtraArgsTip => T("追加到 pg_dump 命令行末尾，多个参数用空格分隔，如 --exclude-table=log*",
        "Appended to the pg_dump command line; separate with spaces, e.g. --exclude-table=log*");
    public static string VacuumLbl => T("备份后 VACUUM", "VACUUM after backup");
    public static string VacuumOff => T("关闭", "Off");
    public static string VacuumTip => T("备份成功后对该库执行维护。VACUUM FULL 会重写表、独占锁、阻塞业务，生产环境慎用；失败仅记日志、不影响备份。",
        "Run maintenance on the database after a successful backup. VACUUM FULL rewrites tables with an exclusive lock and blocks queries — use with care in production. Failure is only logged and does not affect the backup.");
    /// <summary>
    /// The VACUUM log lines begin with four spaces in both variants. The spaces are part of the
    /// de/es key, so a map entry without them is not found and the English line is shown instead.
    /// {0} names the target and {1} carries the detail.
    /// </summary>
    public static string LogVacuum => T("    VACUUM {0}：{1}", "    VACUUM {0}: {1}");
    public static string LogVacuumOk => T("    VACUUM {0} 完成", "    VACUUM {0} done");
    public static string LogVacuumFail => T("    VACUUM {0} 失败：{1}", "    VACUUM {0} failed: {1}");
    public static string LogVacuumNoPsql => T("    未找到 psql.exe，跳过 VACUUM", "    psql.exe not found; skipping VACUUM");
    public static string EncryptConnLbl => T("加密连接", "Encrypt connection");
    public static string TrustCertLbl => T("信任服务器证书", "Trust server certificate");
    public static string MyBinDirLbl => T("MySQL bin 目录", "Path to MySQL bin folder");
    public static string MyBinDirTip => T("留空 = 自动检测：程序目录 mytools → PATH → 默认安装目录", "Leave empty to auto-detect: mytools folder → PATH → default install folders");
    public static string MyExtraArgsLbl => T("mysqldump 附加参数", "Extra mysqldump arguments");
    public static string MyExtraArgsTip => T("追加到 mysqldump 命令行末尾，多个参数用空格分隔，如 --no-data", "Appended to the mysqldump command line; separate with spaces, e.g. --no-data");
    public static string SshTunnelChk => T("通过 SSH 隧道连接", "Connect using SSH tunnel");
    public static string SshHostLbl => T("SSH 主机", "SSH host");
    public static string SshNote => T("启用后，上方「服务器地址」应填写从 SSH 服务器可达的地址（内网库通常为 127.0.0.1）。", "When enabled, the server address above must be reachable from the SSH server (often 127.0.0.1 for a local database).");
    public static string SshKeyOptTip => T("留空 = 使用密码认证", "Leave empty to use password authentication");
    /// <summary>
    /// {0} is the local port number, shown inside parentheses in both variants.
    /// </summary>
    public static string LogSshOpen => T("已建立 SSH 隧道（本地端口 {0}）。", "SSH tunnel established (local port {0}).");
    public static string LogSshFail => T("[错误] SSH 隧道连接失败：{0}", "[Error] SSH tunnel failed: {0}");
    public static string NoteSshFail => T("SSH 隧道连接失败", "SSH tunnel failed");
    public static string VerifyFpLbl => T("验证服务器指纹（首次连接自动记录）", "Verify server fingerprint (recorded on first connect)");
    public static string FpLoadFile => T("从公钥文件加载指纹", "Load from public key file");
    public static string FpFromServer => T("从服务器获取指纹", "Request from server");
    public static string FpFetchHeader => T("获取服务器指纹", "Request Server Fingerprint");
    /// <summary>
    /// \n puts the fingerprint passed as {0} on its own line below the heading text.
    /// </summary>
    public static string FpFetched => T("已获取服务器指纹：\n{0}", "Server fingerprint:\n{0}");
    public static string FpFetchFail => T("未能获取服务器指纹", "Could not obtain the server fingerprint");
    public static string MsgBadPubKey => T("无法解析公钥文件（支持 OpenSSH .pub 与 RFC4716 格式）。", "Cannot parse the public key file (OpenSSH .pub or RFC4716 format).");
    public static string DataConnLbl => T("数据连接", "Data connection");
    public static string DataAuto => T("自动", "Auto");
    public static string DataPasv => T("被动 (PASV)", "Passive (PASV)");
    public static string DataPort => T("主动 (PORT)", "Active (PORT)");
    public static string KeepAliveLbl => T("传输保活 (Keep alive)", "Keep alive");
    public static string IntervalMsLbl => T("间隔", "Interval");
    public static string MaxSpeedLbl => T("限速", "Max speed");
    public static string MaxSpeedUnit => T("KB/s（0 = 不限）", "KB/s (0 = unlimited)");
    public static string RetentionNote => T("超期自动删除（本地与云端均生效），0 = 不清理", "Older backups are deleted automatically (local & cloud). 0 = keep forever");
    public static string EmailOnSuccessLbl => T("成功邮件至", "On success email to");
    public static string EmailOnFailureLbl => T("失败邮件至", "On failure email to");
    public static string EmailNote => T("多个邮箱用英文逗号分隔；SMTP 服务器在 ⚙ 中设置", "Separate multiple emails with commas; configure SMTP via ⚙");
    public static string RunLog => T("运行日志", "Run log");
    public static string HistoryTitle => T("历史与恢复", "History & restore");
    public static string ClearFailedLbl => T("清空失败", "Clear failed");
    public static string ClearFailedTip => T("删除本作业历史中的所有失败记录", "Remove all failed runs from this job's history");
    public static string NoFailedHist => T("没有失败记录", "No failed runs");
    /// <summary>
    /// {0} is a count. The English uses "run(s)" so one string serves both singular and plural.
    /// </summary>
    public static string ConfirmClearFailed => T("确定从历史中清空 {0} 条失败记录？", "Remove {0} failed run(s) from history?");
    public static string HistoryHint => T("备份文件保存在所选目录中，可用 pg_restore / psql 恢复。", "Backups are stored in the selected destinations and can be restored with pg_restore / psql.");
    /// <summary>
    /// Starts with a space in both languages so it can follow a number directly: 3 followed by this
    /// gives "3 DBs" or "3 库".
    /// </summary>
    public static string DbUnit => T(" 库", " DBs");

    public static string RenameTip => T("重命名作业", "Rename job");

    // ---------------- 作业管理（左侧列表 / 右键菜单） ----------------
    public static string JobMenuRun => T("立即运行", "Run now");
    public static string JobMenuCancel => T("取消运行", "Cancel run");
    public static string JobMenuShowLog => T("查看运行日志", "Show run log");
    public static string JobMenuRename => T("重命名", "Rename");
    public static string JobMenuDuplicate => T("复制作业", "Duplicate Job");
    public static string JobMenuDelete => T("删除作业", "Delete Job");
    /// <summary>
    /// The leading space and hyphen are part of the suffix. Appending it to a name such as Nightly
    /// gives "Nightly - Copy" in English, and the de/es key includes the leading space.
    /// </summary>
    public static string CopySuffix => T(" - 副本", " - Copy");
    /// <summary>
    /// \n\n puts an empty line between the question and the note. {0} is the job name, inside
    /// full-width quotes in zh and escaped straight quotes in English.
    /// </summary>
    public static string MsgConfirmDeleteJob => T("确定要删除作业“{0}”吗？\n\n仅删除作业配置，已生成的备份文件不会被删除。",
        "Delete job \"{0}\"?\n\nOnly the job configuration is removed; existing backup files are kept.");
    public static string MsgConfirmExitRunning => T("作业“{0}”正在运行，退出将中断本次运行（已生成的部分文件可能残留）。确定退出吗？",
        "Job \"{0}\" is still running; exiting will abort this run (partial files may remain). Exit anyway?");
    /// <summary>
    /// Status-bar texts begin with a check glyph for success and, further down, a cross glyph for
    /// failure or cancellation. The glyphs belong to both the text and the de/es key.
    /// </summary>
    public static string StJobDeleted => T("✓ 已删除作业", "✓ Job deleted");
    public static string StJobDuplicated => T("✓ 已复制作业", "✓ Job duplicated");

    public static string JobLogTitle => T("作业日志 - {0}", "Job Log - {0}");
    public static string StateRunning => T("运行中", "Running");
    /// <summary>
    /// Shares the English text "Success" with FilterSuccess and DlbSuccess, so de and es return one
    /// mapped word for all three. SuccessMsg uses "OK" and is a separate key.
    /// </summary>
    public static string StateSuccess => T("成功", "Success");
    public static string StateFailed => T("失败", "Failed");
    public static string StateCanceled => T("已取消", "Canceled");
    /// <summary>
    /// These labels end in a colon: full-width in zh and ASCII in English.
    /// </summary>
    public static string JlStatusLbl => T("状态：", "Job status:");
    public static string JlStartLbl => T("开始时间：", "Start time:");
    public static string JlDurationLbl => T("持续时间：", "Duration:");
    public static string JlSizeLbl => T("大小：", "Size:");
    public static string JlDownloadBtn => T("下载备份", "Download Backup");
    public static string JlRestoreBtn => T("从备份恢复", "Restore from Backup");
    public static string RfbWinTitle => T("恢复", "Restore");
    public static string RfbTitle => T("恢复到 {0} 服务器", "Restore to {0} Server");
    public static string RfbHint => T("备份将恢复到 {0} 服务器：{1}", "Backups will be restored to {0} Server: {1}");
    public static string RfbOn => T("来自 {0}", "on {0}");
    public static string RfbRestoreBtn => T("恢复…", "Restore…");
    public static string RfbRestoring => T("恢复中…", "Restoring…");
    public static string RfbDone => T("已恢复 ✓", "Restored ✓");
    public static string RfbFailed => T("恢复失败", "Restore failed");
    /// <summary>
    /// The zh text names {1} before {0}, while English names {0} first. Indices, not positions,
    /// select the arguments, so the database goes in as {0} and the server as {1} in both
    /// languages.
    /// </summary>
    public static string RfbConfirm => T("将把备份恢复到「{1}」上的数据库「{0}」，覆盖其现有数据。确定继续？",
        "This will restore and overwrite database \"{0}\" on {1}. Continue?");

    public static string DlbWinTitle => T("下载备份", "Download Backups");
    /// <summary>
    /// DlbHintPre and DlbHintPost bracket a value placed between them. Pre ends with a space in
    /// English and Post starts with a comma, so Pre, a folder and Post form one sentence. The zh
    /// pair has no such spaces.
    /// </summary>
    public static string DlbHintPre => T("备份将下载到 ", "The backups will be downloaded to ");
    public static string DlbHintPost => T("，你也可以直接从目的地手动下载。", ", or you can download backups manually directly from your destinations.");
    public static string DlbDownloadBtn => T("下载", "Download");
    public static string DlbDownloading => T("下载中…", "Downloading…");
    public static string DlbDone => T("已下载 ✓", "Downloaded ✓");
    public static string DlbFailed => T("下载失败（该文件在目的地未找到）", "Download failed (file not found at destination)");
    public static string DlbSuccess => T("成功", "Success");

    public static string RodWinTitle => T("恢复数据库", "Restore Database");
    public static string RodTitle => T("恢复数据库", "Restore database");
    /// <summary>
    /// RodRestoreLbl, RodToLbl and RodDbLbl are single-word fragments. Each is translated on its
    /// own through its one-word English key, never as a whole sentence.
    /// </summary>
    public static string RodRestoreLbl => T("恢复", "Restore");
    public static string RodToLbl => T("到", "to");
    public static string RodDbLbl => T("数据库", "database");
    public static string RodBackupAt => T("备份于 {0}", "Backup at {0}");
    public static string RodOnServer => T("在 {0} 服务器：{1}", "On {0} Server: {1}");
    public static string RodWarn => T("恢复将覆盖目标库的全部现有数据，且不可撤销！", "All current data will be overwritten by the restore process. This can NOT be undone!");
    public static string RodRestoreBtn => T("恢复", "Restore");
    /// <summary>
    /// {0} is what was restored and {1} is inserted before the word Server in English, and before
    /// the Chinese word for server in zh.
    /// </summary>
    public static string RodSuccess => T("{0} 已成功恢复到 {1} 服务器", "{0} successfully restored on {1} Server");

    public static string JobRunningLine => T("作业运行中", "Job is running");
    public static string JobFinishedLine => T("作业已完成（{0}）", "Job finished ({0})");

    public static string LogRecordsLbl => T("日志记录", "Log records");
    public static string FilterAll => T("全部", "All");
    public static string FilterSuccess => T("成功", "Success");
    public static string FilterWarnings => T("警告", "Warnings");
    public static string FilterErrors => T("错误", "Errors");
    public static string BackupObjectsLbl => T("备份对象：{0}", "Backup objects: {0}");
    public static string RestoreObjectsLbl => T("恢复对象：{0}", "Restore objects: {0}");
    /// <summary>
    /// Two values sit inside the parentheses, separated by a comma, in the same order in both
    /// variants. This is the same shape as StDone further down.
    /// </summary>
    public static string StDoneRestore => T("✓ 恢复完成（{0}，{1}）", "✓ Restore finished ({0}, {1})");
    public static string HistOpenTip => T("点击查看该次运行的日志", "Click to view this run's log");
    public static string HistMenuOpenLog => T("打开日志", "Open Log");
    public static string HistMenuDownload => T("下载备份…", "Download Backup…");
    public static string HistMenuRestore => T("从备份恢复…", "Restore from Backup…");
    public static string PickDownloadDir => T("选择备份文件保存位置", "Choose where to save the backup files");
    public static string MsgNoFiles => T("该次运行没有记录备份文件（可能是旧版本的历史或失败的运行）。", "No backup files recorded for this run (history from an older version or a failed run).");
    public static string StDownloading => T("正在下载备份…", "Downloading backup…");
    /// <summary>
    /// Three placeholders: {0} succeeded out of {1}, written as {0}/{1}, and {2} the target folder.
    /// Values 2 and 3 give "Downloaded 2/3 file(s) to" followed by the folder.
    /// </summary>
    public static string StDownloaded => T("✓ 已下载 {0}/{1} 个文件到 {2}", "✓ Downloaded {0}/{1} file(s) to {2}");
    public static string MsgRestoreJobCreated => T("已创建恢复作业“{0}”并预填了备份来源，请确认第 2 步来源与第 3 步目标库后运行。",
        "Restore job \"{0}\" created with the backup source pre-filled. Review source (step 2) and target database (step 3), then run.");
    /// <summary>
    /// Same English text as StateCanceled, so de and es map both to one translation. LogCanceled
    /// and StCanceled have their own tags or glyphs and are different keys.
    /// </summary>
    public static string NoteCanceled => T("已取消", "Canceled");
    public static string LogCanceled => T("[已取消] 用户取消了本次运行。", "[Canceled] Run was canceled by the user.");
    public static string StCanceled => T("✕ 已取消", "✕ Canceled");

    // ---------------- 目的地：S3 ----------------
    public static string DestS3 => "Amazon S3";
    /// <summary>
    /// Unlike DestS3 just above, this label goes through T and changes with the language code.
    /// </summary>
    public static string DestS3Compat => T("S3 兼容存储", "S3 Compatible");
    public static string S3SubAws => T("AWS 官方对象存储", "Amazon Simple Storage Service");
    public static string S3Sub => T("Backblaze B2、Cloudflare R2、MinIO、阿里云 OSS、腾讯云 COS 等",
        "Backblaze B2, Cloudflare R2, MinIO, Alibaba OSS, Tencent COS, etc.");
    public static string S3EndpointLbl => T("终端节点", "Endpoint");
    public static string S3EndpointTip => T("留空 = AWS 官方；S3 兼容服务填其端点，如 https://s3.eu-central-003.backblazeb2.com",
        "Leave empty for AWS; for compatible services enter the endpoint, e.g. https://s3.eu-central-003.backblazeb2.com");
    public static string S3RegionLbl => T("区域", "Region");
    public static string S3RegionTip => T("如 eu-central-1；兼容服务按服务商要求填写或留空", "e.g. eu-central-1; for compatible services fill as required or leave empty");
    public static string S3BucketLbl => T("存储桶", "Bucket");
    public static string S3PrefixLbl => T("目录前缀", "Prefix");
    public static string S3PrefixTip => T("备份保存到桶内的此前缀（“文件夹”）下，如 backup", "Backups are stored under this prefix (\"folder\") in the bucket, e.g. backup");
    public static string S3Note => T("提示：建议为备份创建专用 IAM 用户/应用密钥，仅授予该桶的读写权限。",
        "Tip: create a dedicated IAM user / application key with read-write access to this bucket only.");
    public static string MsgNeedS3 => T("请填写存储桶、Access Key 和 Secret Key。", "Bucket, access key and secret key are required.");
    public static string TestS3Header => T("测试 S3 连接", "Test S3 Connection");
    public static string TestLocalHeader => T("测试文件夹访问", "Test Folder Access");
    public static string TestLocalRunning => T("正在检查 {0} 的写入权限…", "Checking write access to {0} …");
    public static string LocalOkMsg => T("✓ 文件夹可写", "✓ Folder is writable");
    /// <summary>
    /// {0} is a free-space value formatted by the caller. The text adds no unit of its own, so the
    /// value has to carry it.
    /// </summary>
    public static string LocalOkMsgFree => T("✓ 文件夹可写，剩余空间 {0}", "✓ Folder is writable, {0} free");
    public static string TestS3Running => T("正在连接存储桶 {0} …", "Connecting to bucket {0} …");

    // ---------------- 目的地：云盘 ----------------
    public static string DestDropbox => "Dropbox";
    public static string DestGoogleDrive => "Google Drive";
    public static string DestOneDrive => "OneDrive";
    public static string DestOneDriveBiz => T("OneDrive（企业版）", "OneDrive for Business");

    public static string CloudSubDropbox => T("Dropbox 云存储", "Dropbox cloud storage");
    public static string CloudSubGoogle => T("Google Drive 云存储", "Google Drive cloud storage");
    public static string CloudSubOneDrive => T("OneDrive（个人）云存储", "OneDrive (personal) cloud storage");
    /// <summary>
    /// Both variants are identical, so zh and en show the same text, and de/es look it up with that
    /// text as the key.
    /// </summary>
    public static string CloudSubOneDriveBiz => T("OneDrive for Business / Microsoft 365", "OneDrive for Business / Microsoft 365");

    public static string CloudAuthHint => T("点击「授权」打开浏览器，登录并允许 JT DBVault 访问该云盘，完成后返回本窗口点「连接」状态会更新。",
        "Click \"Authorize\" to open your browser, sign in and allow JT DBVault to access this cloud drive, then return here.");

    public static string CloudAuthorize => T("授权", "Authorize");
    public static string CloudReauthorize => T("重新授权", "Re-authorize");
    public static string CloudAuthorizing => T("正在授权…（请在浏览器中完成）", "Authorizing… (complete it in your browser)");
    public static string CloudConnected => T("✓ 已连接", "✓ Connected");
    public static string CloudNotConnected => T("未连接", "Not connected");
    public static string CloudAuthCanceled => T("授权已取消或超时。", "Authorization was canceled or timed out.");
    public static string CloudNeedAuth => T("请先完成授权（点「授权」按钮）。", "Please authorize first (click the Authorize button).");
    public static string CloudNotAuthorized => T("该云盘目的地尚未授权。", "This cloud destination is not authorized yet.");
    public static string CloudNoCreds => T("该云盘的 OAuth 应用凭据尚未配置（请在 CloudOAuth.cs 中填入）。",
        "OAuth app credentials for this cloud are not configured (set them in CloudOAuth.cs).");
    public static string CloudPortBusy => T("授权所需的本地端口 {0} 被占用，请关闭占用它的程序后重试。",
        "Local port {0} required for authorization is in use; close the program using it and retry.");
    public static string CloudNoRefresh => T("授权未返回刷新令牌，请重试（确保允许离线访问）。",
        "Authorization returned no refresh token; please retry (ensure offline access is granted).");
    public static string CloudRefreshFail => T("刷新访问令牌失败，请重新授权。", "Failed to refresh the access token; please re-authorize.");
    public static string CloudBrowserFail => T("无法打开浏览器，请手动完成授权。", "Could not open the browser for authorization.");

    public static string CloudFolderLbl => T("文件夹路径", "Folder path");
    public static string CloudFolderTip => T("云盘内保存备份的文件夹，如 SolneLor 或 SolneLor/backup；留空 = 根目录",
        "Folder inside the cloud drive for backups, e.g. SolneLor or SolneLor/backup; empty = root");
    public static string CloudNote => T("提示：建议使用专用文件夹存放备份，便于按保留天数自动清理。",
        "Tip: use a dedicated folder for backups so retention cleanup only affects backup files.");
    public static string CloudNoteGoogle => T("提示：本应用仅获得对其自身创建的文件/文件夹的访问权限（drive.file 范围），不会读取你的其他文件。",
        "Tip: this app only accesses files and folders it creates (drive.file scope); it cannot read your other files.");
    public static string TestCloudHeader => T("测试云盘连接", "Test Cloud Connection");
    public static string TestCloudRunning => T("正在连接 {0} …", "Connecting to {0} …");

    // ---------------- 邮件确认 ----------------
    public static string MailSubjOk => T("作业“{0}”备份成功", "Success on job \"{0}\"");
    public static string MailSubjFail => T("作业“{0}”备份失败", "Failed on job \"{0}\"");
    public static string MailHeadOk => T("{0} 已成功备份", "{0} has been backed up successfully");
    public static string MailHeadFail => T("{0} 备份失败", "{0} backup failed");
    /// <summary>
    /// The English text equals MailSubjOk's, and MailSubjFailRestore's equals MailSubjFail's. In
    /// en, de and es a backup and a restore therefore produce the same subject, and only zh tells
    /// them apart. Because T keys de/es on the English text, each pair also shares one translation.
    /// </summary>
    public static string MailSubjOkRestore => T("作业“{0}”恢复成功", "Success on job \"{0}\"");
    public static string MailSubjFailRestore => T("作业“{0}”恢复失败", "Failed on job \"{0}\"");
    public static string MailHeadOkRestore => T("{0} 已成功恢复", "{0} has been restored successfully");
    public static string MailHeadFailRestore => T("{0} 恢复失败", "{0} restore failed");
    public static string MailSummary => T("摘要（{0}）", "Summary ({0})");
    public static string MailJob => T("作业：", "Job:");
    public static string MailServer => T("服务器：", "Server:");
    public static string MailDate => T("日期：", "Date:");
    public static string MailBackupType => T("备份类型：", "Backup type:");
    public static string MailArchiveSize => T("压缩包大小：", "Backup archive size:");
    public static string MailDbCount => T("数据库数量：", "Database count:");
    public static string MailDbLineOk => T("{0} 数据库备份：{1} \"{2}\" - 成功", "{0} Database backup: {1} \"{2}\" - success");
    public static string MailDbLineFail => T("{0} 数据库备份：失败", "{0} Database backup: failed");
    public static string MailNext => T("下次备份：{0}", "Next backup: {0}");
    public static string MailDetailedLog => T("详细日志：", "Detailed Log:");


    public static string SvcRunning => T("后台服务：运行中", "Service: running");
    public static string SvcStopped => T("后台服务：已停止", "Service: stopped");
    public static string SvcNotInstalled => T("后台服务：未安装", "Service: not installed");
    public static string SvcPending => T("后台服务：切换中…", "Service: changing…");
    public static string SvcStart => T("启动", "Start");
    public static string SvcRestart => T("重启", "Restart");
    /// <summary>
    /// \n splits the tip into two lines in both languages, the second about restarting after
    /// changes.
    /// </summary>
    public static string SvcTip => T("后台服务在 GUI 关闭后仍按计划自动备份。\n修改作业配置后建议重启服务使其立即生效。",
        "The background service runs scheduled backups even when the GUI is closed.\nRestart it after changing job settings to apply them immediately.");
    public static string SvcNotInstalledTip => T("定时备份依赖后台服务。请运行安装包或 install-service.ps1 安装。",
        "Scheduled backups require the background service. Run the installer or install-service.ps1.");
    public static string SvcActionFailed => T("服务操作失败（需要管理员权限确认）。", "Service operation failed (admin elevation required).");
    public static string SvcRestartedOk => T("后台服务已重启。", "Background service restarted.");
    public static string SvcStartedOk => T("后台服务已启动。", "Background service started.");
    public static string SvcActionTimeout => T("服务操作超时，请检查服务状态。", "Service operation timed out; please check the service status.");

    // ---------------- 按钮提示 ----------------
    public static string ConfirmTipEnter => T("确认 (Enter)", "Confirm (Enter)");
    public static string CancelTipEsc => T("取消 (Esc)", "Cancel (Esc)");
    public static string AddDestTip => T("添加存储位置", "Add destination");
    public static string JobNameTip => T("作业名称", "Job name");

    // ---------------- 第 3 步：目的地 ----------------
    public static string DestLocal => T("本地/网络文件夹", "Local/Network Folder");
    /// <summary>
    /// Shares the English text "FTP Server" with SrcSftp, so de and es show one translation for
    /// both labels.
    /// </summary>
    public static string DestSftp => T("FTP 服务器", "FTP Server");
    public static string ProtocolLbl => T("协议", "Protocol");
    /// <summary>
    /// The port numbers appear only in the label text; no property in this class sets or reads a
    /// port.
    /// </summary>
    public static string ProtoSftp => T("SFTP (SSH，端口 22)", "SFTP (SSH, port 22)");
    public static string ProtoFtp => T("FTP (标准，端口 21)", "FTP (standard, port 21)");
    public static string ProtoFtps => T("FTPS (TLS 加密，端口 21)", "FTPS (TLS encrypted, port 21)");
    public static string ConfigureDest => T("配置此存储位置", "Configure this destination");
    public static string DeleteDest => T("删除此存储位置", "Delete this destination");
    public static string DirectoryLbl => T("目录", "Folder");
    /// <summary>
    /// Backslashes are escaped in the literal. The drive path shows single backslashes, and the
    /// share path's \\\\server shows as two backslashes before server.
    /// </summary>
    public static string LocalDirTip => T("本地路径如 D:\\PgBackups，或网络共享如 \\\\server\\share\\backup", "Local path like D:\\PgBackups, or network share like \\\\server\\share\\backup");
    public static string NetworkShareNote => T("提示：若由后台服务备份到网络共享，需在 services.msc 中将服务登录身份改为有权限的账户。",
        "Note: to back up to a network share from the background service, set the service log-on account in services.msc.");
    public static string SftpSub => T("支持 FTP / FTPS / SFTP（Hetzner Storage Box、NAS、任意服务器）", "Supports FTP / FTPS / SFTP (Hetzner Storage Box, NAS, any server)");
    public static string Host => T("主机", "Host");
    public static string Port => T("端口", "Port");
    public static string Username => T("用户名", "User name");
    public static string Password => T("密码", "Password");
    public static string RemoteDir => T("远程目录", "Remote directory");
    public static string SftpHostTip => T("如 ftp.example.com 或 u123456.your-storagebox.de", "e.g. ftp.example.com or u123456.your-storagebox.de");
    public static string SftpPortTip => T("推荐 22（兼容性最好）；23 为扩展 SSH 服务，部分客户端不兼容", "Port 22 recommended (best compatibility); 23 is the extended SSH service and may not work with all clients");
    public static string SftpUserTip => T("如 u123456", "e.g. u123456");
    public static string SftpDirTip => T("留空 = 用户主目录；如 /backup，不存在会自动创建", "Leave empty for the home directory; e.g. /backup, created automatically");
    public static string TestSftpHeader => T("测试 FTP 服务器连接", "Test FTP Server Connection");

    public static string AuthModeLbl => T("认证方式", "Authentication");
    /// <summary>
    /// AuthPassword, Password, FmtPassword and RodPassword all have the English text "Password", so
    /// de and es resolve them to a single translation.
    /// </summary>
    public static string AuthPassword => T("密码", "Password");
    public static string AuthKey => T("SSH 私钥", "SSH private key");
    public static string KeyFileLbl => T("私钥文件", "Private key file");
    public static string PassphraseLbl => T("私钥口令", "Passphrase");
    public static string KeyTip => T("OpenSSH/PEM 格式私钥，如 id_ed25519、id_rsa（无 .pub 后缀的那个）", "OpenSSH/PEM private key, e.g. id_ed25519 or id_rsa (the one without .pub)");
    public static string SftpKeyNote => T("提示：23 端口建议用 SSH 私钥认证。公钥需写入 Storage Box 的 authorized_keys：22 端口要求 RFC4716 格式，23 端口要求 OpenSSH 单行格式（建议两种都加）。",
        "Tip: use SSH key auth for port 23. The public key must be added to authorized_keys on the Storage Box: RFC4716 format for port 22, single-line OpenSSH format for port 23 (add both).");
    public static string MsgNeedKey => T("请选择私钥文件。", "Select a private key file.");
    public static string HostFpLbl => T("主机指纹", "Host key");
    public static string ClearBtn => T("清除", "Clear");
    public static string FpNotRecorded => T("（尚未记录，首次连接成功时自动记录）", "(not recorded; saved on first successful connect)");
    /// <summary>
    /// {0} is the fingerprint now seen and {1} the recorded one, in that order in both variants.
    /// </summary>
    public static string HostKeyMismatch => T("主机指纹已变化！当前 {0}，已记录 {1}。可能是服务器重装，也可能存在中间人风险；确认无误后请在配置中「清除」已记录指纹后重试。",
        "Host key changed! Current {0}, recorded {1}. This may be a server reinstall or a man-in-the-middle attack; if expected, clear the recorded fingerprint in settings and retry.");

    // ---------------- 第 1 步 SQL Server ----------------
    public static string ConnectTitle => T("连接到服务器", "Connect to Server");
    /// <summary>
    /// Prefixes a fixed engine name to a translated fragment, so T sees only the fragment, not the
    /// whole label. In en this gives "PostgreSQL Server (SQL dump)". For de and es the key is
    /// "Server (SQL dump)", which MySqlServer shares.
    /// </summary>
    public static string PgServer => "PostgreSQL " + T("服务器 (SQL dump)", "Server (SQL dump)");
    /// <summary>
    /// The English fragment leaves out the word Server because the fixed prefix already ends with
    /// it, giving "SQL Server (native backup)". The zh fragment still adds the Chinese word for
    /// server.
    /// </summary>
    public static string MssqlServer => "SQL Server " + T("服务器 (原生备份)", "(native backup)");
    /// <summary>
    /// {0} is the database name and {1} its state value, shown as given inside the sentence.
    /// </summary>
    public static string DbNotOnline => T("数据库 {0} 当前状态为 {1}（非联机），无法备份。", "Database {0} is in state {1} (not ONLINE); cannot back up.");
    public static string DbNotFound => T("数据库 {0} 不存在。", "Database {0} does not exist.");
    /// <summary>
    /// Uses the same translated fragment, and therefore the same de/es key, as PgServer; only the
    /// fixed prefix differs.
    /// </summary>
    public static string MySqlServer => "MySQL " + T("服务器 (SQL dump)", "Server (SQL dump)");
    public static string EngineLbl => T("数据库类型", "Database type");
    public static string WinAuth => T("Windows 身份验证（本机）", "Windows Authentication (local)");
    /// <summary>
    /// \n breaks the note into two lines, and each \\ in the literal shows as one backslash in the
    /// instance-name examples.
    /// </summary>
    public static string MssqlLocalNote => T("提示：SQL Server 备份文件由数据库服务进程在其所在机器生成，目前仅支持本地实例。\n主机可填 localhost、localhost\\SQLEXPRESS 等。",
        "Note: SQL Server backup files are written by the database service on its own machine; only local instances are supported.\nHost may be localhost or localhost\\SQLEXPRESS.");
    public static string ServerAddr => T("服务器地址", "Server address");

    // ---------------- 数据库选择 ----------------
    public static string AllNonSystemChk => T("备份所有非系统数据库", "Backup all non-system databases");
    public static string ShowSystemChk => T("显示系统数据库", "Show system databases");
    public static string ManualAddLbl => T("手动添加：", "Add manually:");
    public static string LoadingDbs => T("正在从服务器加载数据库列表…", "Loading database list from server…");
    public static string LoadedDbs => T("已加载 {0} 个数据库", "Loaded {0} databases");
    public static string LoadDbFail => T("未能从服务器获取列表（请检查第 1 步的连接配置）", "Could not load the list (check the connection in step 1)");
    public static string LoadDbError => T("加载失败：{0}", "Load failed: {0}");

    // ---------------- 计划 ----------------
    public static string ScheduleAdvTitle => T("高级备份计划", "Advanced Backup Schedule");
    /// <summary>
    /// The English text has two spaces between its words, while zh is a single character. The de/es
    /// lookup uses that exact spacing.
    /// </summary>
    public static string EveryLbl => T("每", "Full  every");
    public static string HoursLbl => T("小时", "hr");
    public static string MinutesLbl => T("分钟", "min");
    public static string FirstRunLbl => T("首次备份时间：", "First backup start:");
    public static string EstimatedPlan => T("预计备份计划", "Estimated backup plan");
    public static string RunBetween => T("仅在此时间段运行", "Run between");
    public static string RunOnLbl => T("运行于：", "Run on:");
    public static string FullWord => T("完整", "Full");
    /// <summary>
    /// {0} is interval text supplied by the caller. Zh places it between the character for "every"
    /// and the verb, English after "every".
    /// </summary>
    public static string SumEvery => T("每 {0} 自动备份", "Full backup every {0}");
    public static string StartTimeLbl => T("自动备份开始时间", "Start full backup at");
    /// <summary>
    /// The five-minute minimum appears only as message text; no interval is checked in this class.
    /// </summary>
    public static string MsgBadInterval => T("间隔无效：至少 5 分钟。", "Invalid interval: minimum is 5 minutes.");
    public static string MsgNoDays => T("请至少勾选一个星期。", "Select at least one weekday.");
    public static string MsgNoPlan => T("当前设置下没有可执行的时间（检查时间段与星期）。",
        "No runnable slot with current settings (check window and weekdays).");
    public static string Frequency => T("频率", "Frequency");
    public static string Daily => T("每天", "Daily");
    public static string Weekly => T("每周", "Weekly");
    public static string TimeLbl => T("时间", "Time");
    public static string WeekdayLbl => T("星期", "Weekday");
    public static string TimeTip => T("24 小时制，如 03:28", "24-hour format, e.g. 03:28");
    public static string ScheduleNote => T("提示：GUI 关闭后由 SolneLorService 后台服务按计划执行（需已安装服务）。", "Note: scheduled backups run via the SolneLorService background service even when this app is closed.");

    public static string MonthDaysChk => T("仅在每月指定日期运行：", "Run on certain days of the month only:");
    public static string SelectLbl => T("选择", "Select");
    public static string SelAllLbl => T("全部", "all");
    public static string SelNoneLbl => T("无", "none");
    public static string LastDayLbl => T("最后一天", "Last day");
    public static string MsgNoMonthDays => T("请至少勾选一个日期。", "Select at least one day of the month.");
    public static string MoreSettingsLbl => T("更多设置…", "More settings…");

    // ---------------- 临时目录 ----------------
    public static string TempFolderTitle => T("临时目录", "Temporary folder");
    public static string TempPathLbl => T("路径", "Path");
    public static string TempFolderNote => T("备份暂存目录，留空用默认；对本机所有作业生效。", "Backup staging folder; empty = default. Applies to all jobs.");

    // ---------------- 压缩与加密 ----------------
    public static string FormatSettingsLbl => T("压缩与加密…", "Compression & encryption…");
    public static string FmtTitle => T("压缩与导出格式", "Compression & Export Format");
    public static string FmtExportFormat => T("导出格式", "Export format");
    /// <summary>
    /// Four export-format labels. FmtFplain, FmtFdir and FmtFtar are identical in both variants,
    /// and FmtFcustom differs only by a full-width comma in zh.
    /// </summary>
    public static string FmtFcustom => T("Custom (.dump，推荐)", "Custom (.dump, recommended)");
    public static string FmtFplain => T("Plain (.sql)", "Plain (.sql)");
    public static string FmtFdir => T("Directory", "Directory");
    public static string FmtFtar => T("Tar (.tar)", "Tar (.tar)");
    public static string FmtCompress => T("完成后压缩归档", "Compress after dump");
    public static string FmtCompressHint => T("提示：Custom 格式本身已压缩，可恢复单表；Plain 是纯 SQL 文本，建议配合压缩。",
        "Note: Custom is already compressed and supports single-table restore; Plain is plain SQL text — compression recommended.");
    public static string FmtArchiveFormat => T("压缩格式", "Archive format");
    /// <summary>
    /// The extension is the same in both variants, yet T still consults the de/es maps with the
    /// extension as key.
    /// </summary>
    public static string FmtArcZip => T(".zip", ".zip");
    public static string FmtArc7z => T(".7z", ".7z");
    public static string FmtLevel => T("压缩级别", "Compression level");
    public static string FmtLvlNone => T("无（不压缩）", "None (store)");
    public static string FmtLvlLow => T("最低（最快）", "Lowest (fastest)");
    public static string FmtLvlNormal => T("普通", "Normal");
    public static string FmtLvlHigh => T("最高（最小体积）", "Highest (smallest)");
    public static string FmtEncrypt => T("加密压缩包（AES-256）", "Encrypt archive (AES-256)");
    public static string FmtPassword => T("密码", "Password");
    public static string FmtEncryptHint => T("加密与 .7z 需内置 7-Zip（7za.exe）。请牢记密码——密码丢失将无法恢复备份。",
        "Encryption and .7z require the bundled 7-Zip (7za.exe). Keep the password safe — a lost password makes the backup unrecoverable.");
    public static string FmtPwdRequired => T("已勾选加密，请先设置密码。", "Encryption is enabled — please set a password first.");
    public static string FmtCompressGroup => T("压缩", "Compression");
    public static string FmtEncryptGroup => T("加密", "Encryption");
    public static string FmtShowPwd => T("显示/隐藏密码", "Show/hide password");
    public static string DecryptTitle => T("解密压缩文件", "Decrypt compressed files");
    public static string DecryptPwdLbl => T("用密码解密文件", "Decrypt files with password");
    public static string CompSettingsTitle => T("压缩设置", "Compression Settings");
    public static string CompPriorityLbl => T("压缩优先级", "Compression priority");
    public static string PrioIdle => T("空闲", "Idle");
    public static string PrioBelowNormal => T("低于普通", "Below Normal");
    /// <summary>
    /// Shares the English text "Normal" with FmtLvlNormal, so de and es give both the same word.
    /// </summary>
    public static string PrioNormal => T("普通", "Normal");
    public static string PrioAboveNormal => T("高于普通", "Above Normal");
    public static string PrioHigh => T("高", "High");
    public static string SplitChkLbl => T("分卷大小", "Split to volumes");
    public static string SplitInvalid => T("请输入有效的分卷大小（MB，正整数）。", "Enter a valid volume size (MB, positive integer).");
    public static string ArchiveArgsLbl => T("7-zip 命令行参数", "7-zip command line switches");
    /// <summary>
    /// Names switches that conflict with the archiver's internal handling. The list is text only,
    /// and no argument is filtered here.
    /// </summary>
    public static string ExtraArgsHint => T("高级：避免使用 -t/-ssw/-ao/-mx/-p/-v 等与内部冲突的开关，请自行斟酌并留意异常。",
        "Advanced: avoid -t/-ssw/-ao/-mx/-p/-v switches that conflict with internal handling. Use at your own discretion.");
    public static string NamePatternLbl => T("备份文件命名", "Backup file name");
    public static string NamePatternHint => T("轮换规则（按月日/按周日/仅库名）会复用同名覆盖旧备份。",
        "Rotation patterns (DayOfMonth/DayOfWeek/name-only) reuse the same name and overwrite older backups.");
    /// <summary>
    /// The zh labels show a sample file name, and the English ones use bracketed tokens such as
    /// [DB]. Neither variant is used here to build a real file name.
    /// </summary>
    public static string NamePatTimestamp => T("库名_20260609_143000（默认）", "[DB]_YYYYMMDD_HHMMSS (default)");
    public static string NamePatDateOnly => T("库名_20260609（按日期）", "[DB]_YYYYMMDD");
    public static string NamePatDayOfMonth => T("库名_D09（按月中日期轮换）", "[DB]_DayOfMonth");
    public static string NamePatDayOfWeek => T("库名_W周缩写（按星期轮换）", "[DB]_DayOfWeek");
    public static string NamePatNameOnly => T("库名（始终覆盖）", "[DB] (overwrite)");
    public static string Msg7zMissing => T("未找到 7-Zip（7za.exe），无法处理 .7z 或加密压缩包。请重新安装本程序或将 7za.exe 放入安装目录的 7ztools 文件夹。",
        "7-Zip (7za.exe) not found; cannot create or read .7z / encrypted archives. Reinstall the app or place 7za.exe in the 7ztools folder of the install directory.");
    /// <summary>
    /// {0} is the exit code and {1} a message. The extraction variant below adds a question about
    /// the likely cause.
    /// </summary>
    public static string Msg7zCompressFail => T("7-Zip 压缩失败（代码 {0}）：{1}", "7-Zip compression failed (code {0}): {1}");
    public static string Msg7zExtractFail => T("7-Zip 解压失败（代码 {0}）：{1}。密码错误或文件损坏？", "7-Zip extraction failed (code {0}): {1}. Wrong password or corrupt file?");
    public static string Msg7zEmpty => T("压缩包内未找到备份文件。", "No backup file found inside the archive.");
    public static string RodPassword => T("密码", "Password");
    public static string RodPasswordHint => T("（仅加密备份需要）", "(only for encrypted backups)");

    // ---------------- 星期 ----------------
    public static string Sun => T("周日", "Sun");
    public static string Mon => T("周一", "Mon");
    public static string Tue => T("周二", "Tue");
    public static string Wed => T("周三", "Wed");
    public static string Thu => T("周四", "Thu");
    public static string Fri => T("周五", "Fri");
    public static string Sat => T("周六", "Sat");
    /// <summary>
    /// Maps a weekday to its abbreviation property, so the result follows the current language on
    /// each call. Sunday to Friday have their own arms. The discard arm returns Sat for Saturday
    /// and also for any value outside the defined range: (DayOfWeek)9 gives Sat rather than
    /// throwing.
    /// </summary>
    public static string DayShort(DayOfWeek d) => d switch
    {
        DayOfWeek.Sunday => Sun, DayOfWeek.Monday => Mon, DayOfWeek.Tuesday => Tue,
        DayOfWeek.Wednesday => Wed, DayOfWeek.Thursday => Thu, DayOfWeek.Friday => Fri, _ => Sat
    };

    // ---------------- 通知 ----------------
    public static string NotifyTitle => T("通知设置", "Notification settings");
    public static string TrayChkLbl => T("完成后弹出桌面通知（GUI 运行时）", "Show desktop notification on completion (while app is running)");
    public static string SmtpHeader => T("SMTP 邮件服务器（用于发送确认邮件）", "SMTP server (for confirmation emails)");
    public static string MailServerLbl => T("邮件服务器", "Mail server");
    public static string BuiltinMailLbl => T("JT DBVault 邮件服务器（零配置）", "JT DBVault mail servers (no setup)");
    public static string CustomSmtpLbl => T("自定义 SMTP", "Custom SMTP");
    /// <summary>
    /// The per-day limits are text only; nothing is counted or limited in this class.
    /// </summary>
    public static string BuiltinMailNote => T("免费/试用版 20 封/天，持证用户 200 封/天。", "Free/trial: 20 emails per day; licensed: 200 per day.");
    public static string SmtpHost => T("SMTP 主机", "SMTP host");
    /// <summary>
    /// Fixed text that bypasses T, identical in every language.
    /// </summary>
    public static string UseSsl => "SSL/TLS";
    public static string SmtpNote => T("Gmail/QQ 邮箱等需使用「应用专用密码」而非登录密码。",
        "Gmail, QQ Mail, etc. require an app-specific password instead of the login password.");
    public static string ProviderLbl => T("邮箱服务商", "Provider");
    public static string PresetCustom => T("自定义", "Custom");
    public static string FromEmailLbl => T("发件人邮箱", "From email");
    public static string SendTestMail => T("发送测试邮件", "Send Test Email");
    public static string TestMailHeader => T("测试邮件", "Test Email");
    public static string TestMailRunning => T("正在发送测试邮件至 {0} …", "Sending test email to {0} …");
    public static string TestMailOk => T("已发送至 {0}，请检查收件箱（含垃圾箱）", "Sent to {0}. Check the inbox (and spam).");
    public static string MsgNeedSmtp => T("请填写发件人邮箱和 SMTP 主机。", "Enter the from email and SMTP host.");
    public static string MailTimeout => T("发送超时（30 秒）：请检查 SMTP 主机、端口与网络。", "Send timed out (30s): check SMTP host, port and network.");
    public static string TestMailNeedRecipient => T("请先在主界面填写「成功邮件至」或「失败邮件至」。", "Fill in the success/failure email on the main page first.");
    public static string MsgBadEmail => T("邮箱格式不正确（多个邮箱用英文逗号分隔）", "Invalid email format (separate multiple addresses with commas)");

    public static string GmailNote => T("Gmail：需开启两步验证，并在 myaccount.google.com/apppasswords 创建 16 位「应用专用密码」填入密码栏；用户名为完整 Gmail 地址。",
        "Gmail: enable 2-Step Verification, create a 16-char app password at myaccount.google.com/apppasswords and use it as the password; user name = full Gmail address.");
    public static string QQNote => T("QQ 邮箱：在网页版「设置 - 账户」开启 SMTP 服务，密码栏填生成的「授权码」。",
        "QQ Mail: enable SMTP in web settings and use the generated authorization code as the password.");
    public static string SESNote => T("Amazon SES：主机中的区域按需调整（email-smtp.<region>.amazonaws.com）；用户名/密码为 SES 控制台生成的「SMTP 凭证」（非 IAM 密钥）；发件人地址需先在 SES 完成验证。",
        "Amazon SES: adjust the region in the host (email-smtp.<region>.amazonaws.com); use SMTP credentials generated in the SES console (not IAM keys); the sender address must be verified in SES.");
    public static string OutlookNote => T("Outlook / Microsoft 365：用户名为完整邮箱地址；启用了两步验证的账户需使用应用密码。",
        "Outlook / Microsoft 365: user name = full email address; accounts with 2FA need an app password.");

    /// <summary>
    /// The subject is a fixed string that bypasses T and reads the same in every language. The body
    /// just below is translated.
    /// </summary>
    public static string TestMailSubject => "[JT DBVault] Test Email";
    public static string TestMailBody => T("这是一封来自 JT DBVault 的测试邮件。如果你收到了它，说明 SMTP 配置正确。",
        "This is a test email from JT DBVault. If you received it, your SMTP settings work.");

    /// <summary>
    /// ProbeOk, ProbeFail and ProbeError wrap a detail in {0}; ProbeCanceled and ProbeCanceling
    /// take no arguments.
    /// </summary>
    public static string ProbeOk => T("成功！{0}", "Success! {0}");
    public static string ProbeFail => T("失败：{0}", "Failed: {0}");
    public static string ProbeCanceled => T("已取消。", "Canceled.");
    public static string ProbeCanceling => T("正在取消…", "Canceling…");
    public static string ProbeError => T("出错：{0}", "Error: {0}");
    /// <summary>
    /// {0} and {1} are joined by a colon, as a host and port pair.
    /// </summary>
    public static string TestSftpRunning => T("正在连接 {0}:{1} …", "Connecting to {0}:{1} …");
    public static string TestDbRunning => T("正在测试 PostgreSQL 连接…\n{0}:{1}", "Testing PostgreSQL connection…\n{0}:{1}");
    public static string TestDbOk => T("连接成功！\n{0}:{1}", "Connected!\n{0}:{1}");
    public static string TestDbFail => T("连接失败：{0}", "Connection failed: {0}");
    public static string UserLbl => T("用户", "user");

    // ---------------- 主界面摘要 ----------------
    public static string SumAllNonSystem => T("备份所有非系统数据库", "Backup all non-system databases");
    public static string SumNoDb => T("尚未选择数据库", "No databases selected yet");
    public static string SumNoConn => T("尚未配置服务器连接", "No server connection configured yet");
    public static string SumNoDest => T("尚未添加存储位置（可同时添加多个）", "No destinations yet (you can add several)");
    public static string RunNeedDest => T("请先添加至少一个备份目的地，再运行此作业。", "Add at least one backup destination before running this job.");
    public static string RunNeedSource => T("请先选择备份来源，再运行此恢复作业。", "Select a backup source before running this restore job.");
    public static string RunNeedRestoreItems => T("请先添加至少一个要恢复的数据库，再运行此恢复作业。", "Add at least one database to restore before running this restore job.");
    public static string RunNeedTarget => T("请先配置目标服务器连接，再运行此恢复作业。", "Configure the target server connection before running this restore job.");
    public static string SumDestCount => T("{0} 个存储位置", "{0} destination(s)");
    public static string SumKeepDays => T("保留 {0} 天", "keep {0} days");
    public static string SumNotEnabled => T("未启用", "Not enabled");
    public static string SumDailyAt => T("每天 {0} 自动备份", "Daily at {0}");
    /// <summary>
    /// {0} is the weekday and {1} the time. Zh writes the weekday straight after the weekly prefix
    /// with no space, while English puts them after "on" and "at".
    /// </summary>
    public static string SumWeeklyAt => T("每周{0} {1} 自动备份", "Weekly on {0} at {1}");
    public static string SumNext => T("下次：{0}", "Next: {0}");
    public static string SumTray => T("桌面通知", "Desktop notification");
    public static string SumEmail => T("邮件确认", "Email confirmation");

    // ---------------- 通知栏 ----------------
    public static string JobNotScheduled => T("未计划", "Not scheduled");
    public static string JobNextStart => T("下次启动 {0}", "Next start {0}");
    public static string JobScheduled => T("已计划", "Scheduled");
    /// <summary>
    /// A custom date and time pattern, not a message. M and d are month and day without leading
    /// zeros, HH is a zero-padded 24-hour hour and mm the minutes; 月 and 日 are literal characters
    /// in zh. In English, MMM gives the culture's abbreviated month name, so the month text follows
    /// the formatting culture rather than Code. A time of 9:05 in the evening shows as 21:05 in
    /// both.
    /// </summary>
    public static string DateShortFmt => T("M月d日 HH:mm", "MMM d HH:mm");
    public static string StSaved => T("✓ 设置已保存", "✓ Settings saved");
    public static string StSaving => T("正在保存…", "Saving…");
    public static string StRenamed => T("✓ 已重命名", "✓ Renamed");
    public static string StDestSaved => T("✓ 存储位置已保存", "✓ Destination saved");
    public static string StDestDeleted => T("已删除存储位置", "Destination deleted");
    public static string StSchedOn => T("✓ 已启用计划", "✓ Schedule enabled");
    public static string StSchedOff => T("已关闭计划", "Schedule disabled");
    public static string StRunning => T("正在运行作业 {0}…", "Running job {0}…");
    public static string StBusyRunning => T("作业“{0}”正在运行，请等其完成后再运行其他作业", "Job \"{0}\" is already running; wait for it to finish before starting another");
    public static string StDone => T("✓ 备份完成（{0}，{1}）", "✓ Backup finished ({0}, {1})");
    public static string StPartial => T("✕ 备份存在失败项（{0}）", "✕ Backup finished with failures ({0})");
    public static string StError => T("✕ 运行出错", "✕ Run failed");
    public static string MsgConfirm => T("确认", "Confirm");
    public static string MsgHint => T("提示", "Note");
    public static string MsgDeleteDest => T("删除存储位置：\n{0}？", "Delete destination:\n{0}?");
    public static string MsgNeedDb => T("请勾选至少一个数据库，或选择「备份所有非系统数据库」。",
        "Select at least one database, or choose \"Backup all non-system databases\".");
    public static string MsgNeedDir => T("请填写目录。", "Please enter a folder path.");
    public static string MsgNeedHostUser => T("请填写主机和用户名。", "Please enter host and user name.");
    public static string MsgBadTime => T("时间格式不正确，请用 24 小时制，如 03:28。", "Invalid time format. Use 24-hour format, e.g. 03:28.");
    public static string MsgDirNotExist => T("目录不存在。", "Folder does not exist.");
    public static string MsgAppError => T("发生了一个错误，程序将继续运行：", "An error occurred. The program will continue:");
    public static string MsgRestartLang => T("语言设置已更改，重启程序后生效。立即重启？", "The language setting has changed and takes effect after restart. Restart now?");

    // ---------------- 恢复作业 ----------------
    public static string JobTypeBackup => T("备份作业", "Backup Job");
    public static string JobTypeRestore => T("恢复作业", "Restore Job");
    public static string NewBackupJob => T("新建备份作业", "New Backup Job");
    public static string NewRestoreJob => T("新建恢复作业", "New Restore Job");
    /// <summary>
    /// {0} fills the number in the default name and stays at the end in both variants. JobN for
    /// backup jobs is built the same way.
    /// </summary>
    public static string RestoreJobN => T("恢复作业 {0}", "Restore Job {0}");
    public static string RestoreSrcTitle => T("选择备份来源", "Select backup source");
    public static string RestoreDbsTitle => T("选择要恢复的数据库", "Select databases to restore");
    public static string LastVer => T("最新", "Last");

    public static string RestoreAdvTitle => T("恢复高级设置", "Restore Advanced Settings");
    public static string RestoreSameRadio => T("恢复 {0} 数据库（同名）", "Restore {0} database");
    public static string RestoreToRadio => T("恢复到其他数据库", "Restore database to");
    public static string RowGearTip => T("恢复高级设置（目标库名）", "Restore advanced settings (target database)");
    public static string AddAllLbl => T("全部添加", "Add all");
    public static string RemoveAllLbl => T("全部移除", "Remove all");
    public static string SrcTypeLbl => T("来源类型", "Source type");
    public static string ConfigureSrcBtn => T("配置来源…", "Configure source…");
    public static string SumRestoreCount => T("{0} 个数据库", "{0} database(s)");
    /// <summary>
    /// The zh text adds the words "same name" in parentheses to the radio label above. Here, both
    /// variants state that a missing database is created and an existing one overwritten.
    /// </summary>
    public static string RestoreSameNameNote => T("恢复到目标服务器上的同名数据库（不存在自动创建，已存在将被覆盖）",
        "Restores into same-named databases on the target server (created if missing, overwritten if present)");
    public static string NoteNoItems => T("未选择要恢复的数据库", "No databases selected to restore");
    public static string LogNoFileForDb => T("[失败] {0}: 来源中找不到该库的备份文件", "[Failed] {0}: no backup file for this database in the source");
    public static string LogRestoredOne => T("  [成功] {0} 已恢复。", "  [OK] {0} restored.");
    public static string RefreshListTip => T("刷新来源文件列表", "Refresh source file list");

    public static string SrcLocal => T("本地备份文件", "Local backup file");
    public static string SrcSftp => T("FTP 服务器", "FTP Server");
    public static string RemoteFileLbl => T("远程文件", "Remote file");
    public static string BrowseRemote => T("浏览远程…", "Browse remote…");
    public static string ConfigureSftpBtn => T("配置 FTP 服务器…", "Configure FTP Server…");

    public static string RestoreTargetTitle => T("恢复到目标服务器", "Restore to server");
    public static string TargetDbLbl => T("目标数据库", "Target database");
    public static string RestoreTargetNote => T("目标库不存在时自动创建；恢复会覆盖库内同名对象（--clean --if-exists）。",
        "Created automatically if missing; existing objects with the same names are replaced (--clean --if-exists).");

    public static string RemoteBrowseTitle => T("选择远程备份文件", "Select remote backup file");
    public static string LoadingRemote => T("正在列出远程文件…", "Listing remote files…");
    public static string RemoteEmpty => T("远程目录中没有备份文件", "No backup files in the remote folder");
    public static string SumNoSource => T("尚未选择备份文件", "No backup file selected yet");
    public static string NotConfigured => T("（未配置）", "(not configured)");
    public static string SumNoTarget => T("尚未填写目标数据库", "No target database yet");
    public static string MsgNeedSource => T("请先选择备份文件。", "Select a backup file first.");
    public static string MsgNeedTarget => T("请填写目标数据库名。", "Enter the target database name.");
    public static string NoteNoTools => T("找不到 pg_restore/psql", "pg_restore/psql not found");
    public static string LogNoRestoreTools => T("[错误] 找不到 pg_restore.exe / psql.exe，请检查 pgtools。", "[Error] pg_restore.exe / psql.exe not found. Check pgtools.");
    /// <summary>
    /// Restore log steps are indented by two spaces. The spaces belong to both the text and the
    /// de/es key, so a map entry without them falls back to English.
    /// </summary>
    public static string LogDownloading => T("  下载远程备份 {0} …", "  Downloading remote backup {0} …");
    public static string LogExtracting => T("  解压备份文件…", "  Extracting backup file…");
    public static string LogEnsureDb => T("  检查/创建目标数据库 [{0}] …", "  Checking/creating target database [{0}] …");
    /// <summary>
    /// {0} is the source and {1} the target database in brackets, joined by an ASCII arrow in both
    /// variants.
    /// </summary>
    public static string LogRestoring => T("  恢复 {0} -> [{1}] …", "  Restoring {0} -> [{1}] …");
    public static string LogRestoreOk => T("  [成功] 恢复完成。", "  [OK] Restore finished.");
    public static string LogRestoreFail => T("  [失败] {0}", "  [Failed] {0}");
    public static string NoteRestored => T("已恢复到 {0}", "Restored to {0}");

    // ---------------- Worker 日志（DB 逻辑） ----------------
    public static string DefaultJob => T("默认作业", "Default Job");
    public static string JobN => T("备份作业 {0}", "Backup Job {0}");
    public static string Unnamed => T("未命名作业", "Unnamed Job");
    public static string LogNoPgDump => T("[错误] 找不到 pg_dump.exe，请将客户端工具放入程序目录的 pgtools 文件夹。", "[Error] pg_dump.exe not found. Put the client tools into the pgtools folder next to the exe.");
    public static string NoteNoPgDump => T("找不到 pg_dump.exe", "pg_dump.exe not found");
    public static string LogNoMysqldump => T("[错误] 找不到 mysqldump.exe，请将 MySQL 客户端工具放入程序目录的 mytools 文件夹。",
        "[Error] mysqldump.exe not found. Put the MySQL client tools into the mytools folder next to the exe.");
    public static string NoteNoMysqldump => T("找不到 mysqldump.exe", "mysqldump.exe not found");
    public static string LogNoMysqlClient => T("[错误] 找不到 mysql.exe，请将 MySQL 客户端工具放入程序目录的 mytools 文件夹。",
        "[Error] mysql.exe not found. Put the MySQL client tools into the mytools folder next to the exe.");
    public static string NoMysqlClient => T("找不到 mysql.exe（mytools 文件夹）", "mysql.exe not found (mytools folder)");
    public static string LogNoDest => T("[错误] 未配置任何存储位置，请在第 3 步添加。", "[Error] No destinations configured. Add one in step 3.");
    public static string NoteNoDest => T("未配置存储位置", "No destinations configured");
    public static string LogEnumWarn => T("[警告] 未能枚举到数据库（检查连接配置）。", "[Warning] Could not enumerate databases (check the connection).");
    /// <summary>
    /// {0} is the job name in brackets, {1} the outcome and {2} the total, in the same order in
    /// both variants.
    /// </summary>
    public static string LogJobDone => T("作业 [{0}] 完成：{1}，共 {2}。", "Job [{0}] finished: {1}, total {2}.");
    /// <summary>
    /// Written as {0}/{1}; 4 and 5 give "4/5 databases".
    /// </summary>
    public static string NoteDbCount => T("{0}/{1} 个数据库", "{0}/{1} databases");
    public static string LogDumping => T("  备份 {0} …", "  Dumping {0} …");
    /// <summary>
    /// The per-database result lines use four spaces, two more than LogDumping, so they are
    /// indented one level deeper in the log text.
    /// </summary>
    public static string LogDumpFail => T("    [失败] {0}: {1}", "    [Failed] {0}: {1}");
    public static string LogDumpOk => T("    [成功] {0}  ({1})，开始分发…", "    [OK] {0} ({1}), distributing…");
    public static string LogDirSkip => T("    [警告] Directory 格式不支持分发，已跳过。", "    [Warning] Directory format cannot be distributed, skipped.");
    public static string LogSavedTo => T("    已保存 -> {0}", "    Saved -> {0}");
    public static string LogDumpedFile => T("    导出文件 -> {0}（{1}）", "    Exported -> {0} ({1})");
    public static string LogCompressing => T("    压缩 {0} …", "    Compressing {0} …");
    /// <summary>
    /// {2} is followed by a literal percent sign, so the caller passes only the number: 63 yields
    /// "63% smaller". {0} and {1} come before it in the parentheses.
    /// </summary>
    public static string LogCompressed => T("    已压缩 -> {0}（{1}，体积减少 {2}%）", "    Compressed -> {0} ({1}, {2}% smaller)");
    public static string LogUploading => T("    正在上传 -> {0}（{1}，大文件可能需要数分钟）…", "    Uploading -> {0} ({1}; large files may take several minutes)…");
    /// <summary>
    /// {0} is the destination, {1} a size and {2} an average rate, in the same order in both
    /// variants.
    /// </summary>
    public static string LogUploadedTo => T("    已上传 -> {0}（{1}，平均 {2}）", "    Uploaded -> {0} ({1}, avg {2})");
    public static string LogVerifyOk => T("    校验远程文件 {0}：大小一致", "    Verified remote file {0}: size matches");
    /// <summary>
    /// The remote size comes first as {0} and the local size second as {1}, in both variants.
    /// </summary>
    public static string LogVerifyFail => T("    [失败] 远程文件大小不一致：远端 {0}，本地 {1}", "    [Failed] Remote file size mismatch: remote {0}, local {1}");
    public static string LogTempDeleted => T("    已删除临时文件 {0}", "    Deleted temporary file {0}");
    public static string LogStoreFail => T("    [失败] 存储到「{0}」出错: {1}", "    [Failed] Storing to \"{0}\": {1}");
    /// <summary>
    /// Four placeholders: {0} the reason, {1} the delay in seconds, and {2} and {3} the attempt
    /// number and maximum. Values 2 and 3 give "attempt 2/3".
    /// </summary>
    public static string LogUploadRetry => T("    [警告] 上传中断（{0}），{1} 秒后重试（第 {2}/{3} 次）…", "    [Warning] Upload interrupted ({0}); retrying in {1}s (attempt {2}/{3})…");
    public static string LogDumpEx => T("    [异常] {0}: {1}", "    [Exception] {0}: {1}");
    /// <summary>
    /// {0} is the count of removed files and {1} a destination label in parentheses. The local
    /// variant below has the same layout and a two-space indent.
    /// </summary>
    public static string LogCloudCleanup => T("  清理云端过期备份 {0} 个（{1}）。", "  Removed {0} expired cloud backups ({1}).");
    public static string LogCloudCleanFail => T("  [警告] 云端清理失败（{0}）: {1}", "  [Warning] Cloud cleanup failed ({0}): {1}");
    public static string LogLocalCleanup => T("  清理本地过期备份 {0} 个（{1}）。", "  Removed {0} expired local backups ({1}).");
    public static string LogEnumFail => T("[警告] 枚举数据库失败: {0}", "[Warning] Failed to enumerate databases: {0}");
    public static string NoPsql => T("找不到 psql.exe", "psql.exe not found");
    public static string ConnOkMsg => T("连接成功", "Connected");
    public static string SftpOkMsg => T("连接成功，目录可写", "Connected, directory is writable");
    public static string PartialStoreFail => T("部分存储失败", "Some destinations failed");
    /// <summary>
    /// The zh text matches StateSuccess, but the English is "OK". It is therefore a separate de/es
    /// key from the three "Success" labels.
    /// </summary>
    public static string SuccessMsg => T("成功", "OK");

    // ---------------- JobRunner 日志 ----------------
    public static string LogRunStart => T("==== 开始运行作业 [{0}] {1} ====", "==== Running job [{0}] {1} ====");
    public static string LogSchedTrigger => T("定时触发作业 [{0}]。", "Schedule triggered job [{0}].");
    public static string LogMailSent => T("已发送通知邮件至 {0}。", "Notification email sent to {0}.");
    public static string LogMailFail => T("[邮件失败] {0}", "[Email failed] {0}");
    /// <summary>
    /// Four placeholders in the same order in both variants. TraySuccess and TrayPartial just below
    /// are verb phrases that read correctly in the {1} slot.
    /// </summary>
    public static string TrayBalloon => T("作业「{0}」{1}：{2}，{3}", "Job \"{0}\" {1}: {2}, {3}");
    public static string TraySuccess => T("成功", "succeeded");
    public static string TrayPartial => T("存在失败", "had failures");

    // ---------------- Windows Service ----------------
    public static string WkStarted => T("PgBackupService 已启动。配置: {0}", "PgBackupService started. Config: {0}");
    public static string WkStopping => T("PgBackupService 正在停止。", "PgBackupService is stopping.");
    public static string WkTickError => T("[Tick 异常] {0}", "[Tick error] {0}");
    public static string WkTrigger => T("==== 定时执行作业 [{0}] {1} ====", "==== Scheduled run of job [{0}] {1} ====");
    public static string WkSaveHistFail => T("[保存历史失败] {0}", "[Failed to save history] {0}");
}
