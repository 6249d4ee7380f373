/*
 * Reads per-language string tables and builds them by layering sources. KeysOf and Raw look up the
 * Tables field directly and never fall back to another language, so a key missing for one language
 * is simply absent there. WithUi takes a set of per-language tables, writes the UiTables entries
 * over it, then adds FillTables entries only for keys still missing, and returns the same
 * dictionary it was given. FillJa holds Japanese strings keyed by dotted "area.name" identifiers.
 */
namespace BravoVel.Desktop.Services;

public static partial class Loc
{
    /// <summary>
    /// An unknown language code yields an empty array rather than null, so callers can enumerate
    /// the result without a check. The cast gives both branches of the conditional the common type
    /// IReadOnlyCollection&lt;string&gt;. Keys come only from that language's table, so a key
    /// defined only in another language is not listed here.
    /// </summary>
    public static IReadOnlyCollection<string> KeysOf(string lang) =>
        Tables.TryGetValue(lang, out var t) ? t.Keys : (IReadOnlyCollection<string>)Array.Empty<string>();

    /// <summary>A string as the language wrote it — null where the language has no such string.</summary>
    public static string? Raw(string lang, string key) =>
        Tables.TryGetValue(lang, out var t) && t.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Mutates the passed dictionary in place and hands the same instance back, so a caller holding
    /// the argument sees the merged result too. The two passes run in a fixed order: interface
    /// wording first with overwrite, then fill entries without overwrite. For example, if
    /// tables["ja"] already holds "about.title" = A and the interface table for "ja" sets B, the
    /// first pass leaves B. A fill entry for the same key then keeps B. Swapping the passes would
    /// let fill text land first and then be overwritten, giving the same keys but a different
    /// precedence between fill and existing entries.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> WithUi(Dictionary<string, Dictionary<string, string>> tables)
    {
        // Deconstructs each language-code/table pair. UiTables builds fresh dictionaries on every
        // call, so nothing here is shared with a previous merge.
        foreach (var (code, ui) in UiTables())
        {
            // A language present in the interface set but absent from the input gets an empty
            // table, created and stored in one step so the loop below writes into the stored
            // instance.
            if (!tables.TryGetValue(code, out var table))
                tables[code] = table = new();
            // The indexer assignment replaces any existing value for the key, whatever its source
            // in the input.
            foreach (var entry in ui)
                table[entry.Key] = entry.Value; // the interface wording wins
        }
        // Runs after the interface pass, so every key the interface tables set for a language is
        // already present and cannot be replaced here.
        foreach (var (code, fill) in FillTables())
        {
            // Same creation rule as the first pass: a fill-only language code gets its own new
            // table rather than being skipped.
            if (!tables.TryGetValue(code, out var table))
                tables[code] = table = new();
            // TryAdd returns false and leaves the stored value untouched when the key exists.
            // Duplicate keys across sources therefore resolve to the interface or input value,
            // never the fill value.
            foreach (var entry in fill)
                table.TryAdd(entry.Key, entry.Value); // only fills what is still missing
        }
        // Returns the argument itself, not a copy.
        return tables;
    }

    /// <summary>
    /// Maps exactly five language codes ("en", "es", "fr", "de", "ja") to their interface tables.
    /// Each call invokes the five builder methods again and returns a new outer dictionary. Adding
    /// a language to the interface layer means adding an entry here. WithUi will then create its
    /// table if the input lacks one.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> UiTables() => new()
    {
        ["en"] = En(),
        ["es"] = Es(),
        ["fr"] = Fr(),
        ["de"] = De(),
        ["ja"] = Ja(),
    };

    /// <summary>
    /// Each call returns a new dictionary, so callers may mutate it freely. Values with {0}, {1} or
    /// {2} are composite-format strings whose index, not position, decides what is inserted.
    /// "snooze.title" places {1} before {0} to fit Japanese word order, and "link.browserOn" uses
    /// {0} twice, which composite formatting allows. "clipsync.phoneLine" joins {1}{2} with no
    /// space between them, so any separator must come from the inserted values. A literal brace in
    /// a value here would need doubling to survive formatting. Keys must match the other languages'
    /// keys exactly, since lookups by Raw are plain string matches. The escaped quotes in
    /// "settings.strictnessNote" are C# escapes and appear as ordinary quote marks at run time.
    /// </summary>
    private static Dictionary<string, string> FillJa() => new()
    {
        ["about.available"] = "バージョン {0} が利用可能です。",
        ["about.by"] = "BravoVel by ObroTia",
        ["about.cancelledOffline"] = "確認していません — オフライン モードがオンです。",
        ["about.check"] = "更新を確認",
        ["about.checking"] = "確認中…",
        ["about.close"] = "閉じる",
        ["about.disclaimer"] = "BravoVel は情報漏えいの防止に役立ちますが、すべてを検出できるわけではありません。送信内容の責任はご自身にあります。BravoVel を使用すると利用規約に同意したものとみなされます。",
        ["about.download"] = "ダウンロードしてインストール",
        ["about.failed"] = "更新を確認できませんでした: {0}",
        ["about.noAuto"] = "BravoVel が自動で更新を確認することはありません。",
        ["about.offlineAsk"] = "オフライン モードがオンです。今回だけ更新の確認を許可しますか? あなたに関する情報は送信せず、最新バージョン番号を api.github.com に問い合わせるだけです。",
        ["about.privacy"] = "プライバシー ポリシー",
        ["about.rules"] = "検出ルール {0}",
        ["about.runtime"] = "ランタイム {0}",
        ["about.source"] = "GitHub のソース コード",
        ["about.support"] = "☕ BravoVel を支援 (Buy me a coffee)",
        ["about.terms"] = "利用規約",
        ["about.title"] = "BravoVel について",
        ["about.upToDate"] = "最新の状態です (バージョン {0})。",
        ["about.version"] = "バージョン {0}",
        ["about.website"] = "BravoVel の Web サイト",
        ["alert.fullDetails"] = "詳細をすべて表示…",
        ["alert.notSensitive"] = "機密ではない",
        ["alert.notSensitiveHint"] = "これらの値を今後は検出しない (許可リストに追加され、ブラウザー拡張機能と共有されます)",
        ["alert.reasonLabel"] = "会社は、マスクせずに送信する理由を求めています (管理者と共有、最大 200 文字)。入力後、もう一度 [このまま送信] を選んでください。",
        ["alert.reasonNeeded"] = "先に短い理由を入力してから、[このまま送信] を選んでください。",
        ["clipsync.cancel"] = "キャンセル",
        ["clipsync.close"] = "閉じる",
        ["clipsync.confirm"] = "{0} がペアリングを求めています。スマートフォンに同じコードが表示されていることを確認してください:",
        ["clipsync.connected"] = " — 接続中",
        ["clipsync.enable"] = "ペアリング済みのスマートフォンとクリップボードを同期",
        ["clipsync.expired"] = "このコードの有効期限が切れました。",
        ["clipsync.failed"] = "ペアリングが完了しませんでした ({0})。新しいコードを取得してもう一度お試しください。",
        ["clipsync.firewall"] = "初回は、BravoVel にネットワークの使用を許可するか Windows が確認する場合があります。プライベート ネットワークのみ許可してください。",
        ["clipsync.held"] = "スマートフォンには送信されていません",
        ["clipsync.heldBody"] = "コピーしたテキストに {0} が含まれています。この PC に残ります。",
        ["clipsync.intro"] = "この PC と Android スマートフォンの BravoVel キーボードとの間でコピーしたテキストを同期します。スマートフォンで BravoVel キーボード › 設定 › クリップボード › PC とクリップボードを同期 › PC とペアリング の順に開き、このコードを読み取ってください。",
        ["clipsync.newCode"] = "新しいコード",
        ["clipsync.noNetwork"] = "この PC にはローカル ネットワークのアドレスがありません。Wi-Fi またはイーサネットに接続してから、新しいコードを取得してください。",
        ["clipsync.noPhones"] = "ペアリングされたスマートフォンはまだありません。",
        ["clipsync.off"] = "クリップボードの同期はオフです。スマートフォンをペアリングするには、下のチェック ボックスをオンにしてください。",
        ["clipsync.ok"] = "OK",
        ["clipsync.pair"] = "ペアリング",
        ["clipsync.paired"] = "{0} とペアリングしました。",
        ["clipsync.phoneLine"] = "{0} — ペアリング {1}{2}",
        ["clipsync.phones"] = "ペアリング済みのスマートフォン",
        ["clipsync.policyOff"] = "クリップボードの同期は組織によってオフにされています。",
        ["clipsync.privacy"] = "ローカル ネットワークのみ: スマートフォンは Wi-Fi 経由でこの PC に直接接続し、エンドツーエンドで暗号化されます (AES-256-GCM)。BravoVel のサーバーやインターネットは経由せず、オフライン モードでも動作します。3 分以内に届けられない項目は破棄されます。パスワード マネージャーからのコピーと機密情報を含む項目は送信されません。",
        ["clipsync.sendAnyway"] = "このまま送信",
        ["clipsync.startFailed"] = "クリップボードの同期でローカル ネットワークの待ち受けを開始できませんでした: {0}",
        ["clipsync.title"] = "スマートフォンをペアリング",
        ["clipsync.unpair"] = "ペアリング解除",
        ["clipsync.waiting"] = "スマートフォンを待っています… (コードの有効期限 {0})",
        ["company.adminMessage"] = "管理者からのメッセージ: {0}",
        ["company.endsAt"] = "終了日: {0}",
        ["company.err.expired"] = "この会社のサブスクリプションは期限切れです。管理者にお問い合わせください。",
        ["company.err.invalid_id"] = "有効な会社 ID ではありません。VG-XXXX-XXXX-XXXX の形式です。",
        ["company.err.network"] = "BravoVel サーバーに接続できませんでした。接続を確認してもう一度お試しください。",
        ["company.err.no_override"] = "会社がオーバーライド パスワードを設定していません。管理者にお問い合わせください。",
        ["company.err.not_linked"] = "この PC はどの会社ともリンクされていません。",
        ["company.err.seat_limit"] = "会社のライセンスがすべて使用されています。1 つ空けるよう管理者に依頼してください。",
        ["company.err.server"] = "BravoVel サーバーから予期しない応答がありました。後でもう一度お試しください。",
        ["company.err.suspended"] = "この会社のサブスクリプションは停止中です。管理者にお問い合わせください。",
        ["company.err.unknown_company"] = "その ID の会社はありません。管理者に確認してください。",
        ["company.err.wrong_password"] = "オーバーライド パスワードが違います。",
        ["company.idLabel"] = "会社 ID",
        ["company.lastError"] = "前回の同期の問題: {0}",
        ["company.lastSync"] = "前回の同期: {0}",
        ["company.link"] = "リンク",
        ["company.linkedTo"] = "{0} とリンク済み",
        ["company.linking"] = "リンク中…",
        ["company.lock"] = "ロック",
        ["company.lockedNote"] = "設定は会社によってロックされています。オーバーライド パスワードを使うと、この PC で 8 時間ロックが解除されます。",
        ["company.managedBy"] = "{0} が管理",
        ["company.never"] = "なし",
        ["company.notLinked"] = "リンクされていません。管理者から受け取った会社 ID を入力すると、会社の設定を受け取れます。リンクするまで何も送信されません。",
        ["company.notLockedNote"] = "会社は、この PC で設定を変更することを許可しています。",
        ["company.overridePassword"] = "オーバーライド パスワード",
        ["company.plan"] = "プラン: {0}",
        ["company.privacy"] = "リンクされた PC が送信するのは集計 (日付、アプリ名、検出器、カテゴリ、重大度、操作)、[このまま送信] と強制マスクの簡単な記録 (時刻、アプリ、検出器、重大度、会社が求めた場合はあなたの理由)、AI アプリの使用回数、端末情報 (ランダム ID、PC 名、バージョン) のみです。テキスト、値、ウィンドウ タイトル、ファイル名は決して送信しません。",
        ["company.status"] = "状態: {0}",
        ["company.status.active"] = "有効",
        ["company.status.deleted"] = "サーバー上に存在しません",
        ["company.status.expired"] = "期限切れ (最後の設定が引き続き適用されます)",
        ["company.status.suspended"] = "停止中 (最後の設定が引き続き適用されます)",
        ["company.syncNow"] = "今すぐ同期",
        ["company.synced"] = "会社の設定は最新です。",
        ["company.syncing"] = "同期中…",
        ["company.title"] = "会社",
        ["company.unlink"] = "リンク解除",
        ["company.unlinkConfirm"] = "この PC と {0} のリンクを解除しますか? 会社の設定は今後更新・適用されなくなります。現在の設定はそのまま残ります。",
        ["company.unlinkNeedsPassword"] = "設定はロックされています。リンクを解除するには、上にオーバーライド パスワードを入力してください。",
        ["company.unlinked"] = "この PC はどの会社ともリンクされていません。",
        ["company.unlock"] = "ロック解除",
        ["company.unlockedUntil"] = "この PC の設定は {0} までロック解除されています。",
        ["family.age"] = "年齢",
        ["family.apply"] = "適用",
        ["family.badPin"] = "PIN は 4～12 桁の数字にしてください。",
        ["family.byPolicy"] = "組織による設定です。ここで変更やロック解除はできません。",
        ["family.lockNow"] = "今すぐロック",
        ["family.lockedByAdmin"] = "設定は管理者によってロックされています。",
        ["family.lockedOut"] = "PIN の誤入力が多すぎます。後でもう一度お試しください。",
        ["family.newPin"] = "新しい PIN (4～12 桁)",
        ["family.newPinFirst"] = "子どもが変更できないよう、保護者 PIN (4～12 桁) を設定してください",
        ["family.off"] = "オフ",
        ["family.pin"] = "保護者 PIN",
        ["family.pinRequired"] = "先に保護者 PIN を設定してください。",
        ["family.private"] = "確認はこの PC 上でのみ行われます。何も送信されず、テキストも保存されません。履歴に残るのは話題と時刻だけです。あくまで補助であり、保証ではありません。",
        ["family.saved"] = "保存しました。",
        ["family.status.off"] = "オフ",
        ["family.status.on"] = "オン: {0}",
        ["family.status.policy"] = "オン: {0} (組織による設定)",
        ["family.status.unlocked"] = "保護者により {0} までロック解除中",
        ["family.title"] = "ファミリー保護",
        ["family.unlock15"] = "15 分間ロック解除",
        ["family.unlock60"] = "1 時間ロック解除",
        ["family.what"] = "この PC のすべてのアプリ (Claude、ChatGPT、Copilot などの AI アプリ、Office、チャット アプリ、メモ帳、Windows 検索、BravoVel 拡張機能のないブラウザー) で入力された内容を確認し、年齢にふさわしくない依頼 (性的な内容、自傷の方法、武器、薬物、ギャンブル、危険なチャレンジなど) を送信前に取り除きます。パスワード欄は読み取りません。年齢が低いほど厳しくなります。性教育、健康、安全、助けを求める質問は引き続き送信できます。",
        ["family.wrongPin"] = "PIN が違います。",
        ["link.browserOff"] = "{0}: BravoVel 拡張機能はオフです (最終確認 {1})",
        ["link.browserOn"] = "{0}: BravoVel 拡張機能はオン — {0} は拡張機能が確認し、このアプリは介入しません (最終確認 {1})",
        ["link.browserStale"] = "{0}: BravoVel 拡張機能から {1} 応答がありません",
        ["link.daysAgo"] = "{0} 日前",
        ["link.hoursAgo"] = "{0} 時間前",
        ["link.justNow"] = "たった今",
        ["link.linked"] = "ブラウザー拡張機能とリンク済み ✓ (最終確認 {0})",
        ["link.minAgo"] = "{0} 分前",
        ["link.notLinked"] = "ブラウザー拡張機能とリンクされていません",
        ["link.notLinkedSeen"] = "ブラウザー拡張機能とリンクされていません (最終確認 {0})",
        ["outlook.addFromFile"] = "Outlook に追加 (全バージョン)…",
        ["outlook.byPolicy"] = "組織が管理しています (OutlookAddin ポリシー)。",
        ["outlook.guide"] = "IT 向け展開ガイド",
        ["outlook.heading"] = "BravoVel for Outlook",
        ["outlook.honest"] = "Outlook には、1 人のユーザー向けにサポートされたサイレント インストールがありません。[クラシック Outlook にインストール] は、Office 開発者ツールと同じ方法でアドインを登録します (レジストリ値 1 つ。[削除] で消えます)。それでも Outlook はメールボックスにインストールされたアドインしか読み込まない場合があります。新しい Outlook、Outlook on the web、Mac では [Outlook に追加] を使用するか (aka.ms/olksideload → 個人用アドイン → ファイルから追加 を開きます)、Microsoft 365 管理センターから展開するよう IT 部門に依頼してください。その場合は全員の送信時チェックもオンになります。",
        ["outlook.install"] = "クラシック Outlook にインストール",
        ["outlook.remove"] = "削除",
        ["outlook.status"] = "状態を確認",
        ["outlook.title"] = "Outlook アドイン",
        ["outlook.what"] = "Outlook で [送信] を押すたびにメールを確認し (Smart Alerts)、選んだ内容を Outlook 内でマスクします。Outlook on the web、Windows 用の新しい Outlook とクラシック Outlook、Mac 用 Outlook で動作します。",
        ["outlook.working"] = "bravovel.example からマニフェストをダウンロードして確認しています…",
        ["redact.done"] = "{0} 件の機密項目を墨消ししました。{1} として保存しました。",
        ["redact.failed"] = "文書を墨消しできませんでした。詳細は操作ログにあります。",
        ["redact.labelNote"] = "この文書には Microsoft の秘密度ラベル {0} が付いています。墨消ししたコピーにも引き継がれます。",
        ["redact.none"] = "機密情報は見つかりませんでした。コピーを {0} として保存しました。",
        ["redact.openFolder"] = "ファイルをフォルダーで表示しますか?",
        ["redact.pick"] = "墨消しする文書を選択",
        ["redact.working"] = "{0} を墨消ししています…",
        ["settings.about"] = "情報…",
        ["settings.addCurrent"] = "今使っているアプリを追加",
        ["settings.addCurrentAdded"] = "{0} を追加しました。",
        ["settings.addCurrentCountdown"] = "アプリに切り替えてください… {0}",
        ["settings.addCurrentNone"] = "アプリを取得できませんでした。3 秒以内にアプリに切り替えて、もう一度お試しください。",
        ["settings.browsersNote"] = "BravoVel 拡張機能がオンのブラウザーは拡張機能に任せます。貼り付け 1 回につき警告は 1 回だけです。",
        ["settings.coverBrowsers"] = "BravoVel 拡張機能がオフ、未インストール、または応答しないブラウザーもカバー (AI チャット ページ: Enter と貼り付け、その他のページ: 貼り付けのみ)",
        ["settings.customInvalid"] = "(カスタム ルール {0} 件はパターンが無効なためスキップされます。)",
        ["settings.devices"] = "USB ドライブと印刷",
        ["settings.devicesNote"] = "BravoVel は、USB ドライブに書き込まれる Word、Excel、PowerPoint、PDF、テキスト ファイルと、監視対象アプリから印刷される文書について、機密データと保護対象のラベルを確認します。Windows アプリではコピーや印刷そのものを止められない (デバイス ドライバーか会社のデバイス管理が必要) ため、ブロックでは書き込み直後に USB ドライブからコピーされたファイルを削除し、印刷キューの印刷ジョブを取り消します。もともとドライブにあったファイルには一切触れません。",
        ["settings.documentApps"] = "文書エディター — 貼り付けのみ確認し、Enter キーは改行",
        ["settings.documentAppsNote"] = "それ以外の監視対象アプリはチャットや AI の入力欄として扱い、Enter キーを押したときに入力内容を確認します (Shift+Enter は対象外)。これらのエディター内の Copilot ウィンドウは常に確認します。",
        ["settings.everyApp"] = "すべてのアプリを保護 (下の除外以外のすべてのアプリで貼り付けを確認)",
        ["settings.exclusions"] = "[すべてのアプリを保護] の除外 (プロセス名をコンマ区切りで入力):",
        ["settings.gitHook"] = "git コミットの秘密情報を確認 (すべてのリポジトリ)",
        ["settings.gitHookNote"] = "キーやパスワードなど高リスクのデータを追加するコミットを止め、ファイルと行を表示します。ローカルで動作し、各リポジトリ独自の pre-commit フックも引き続き実行されます。1 回だけスキップするには git commit --no-verify を使います。",
        ["settings.imageScan"] = "貼り付けた画像やスクリーンショットの文字を確認 (Windows OCR、この PC 上)",
        ["settings.labels"] = "保護対象の秘密度ラベル",
        ["settings.labelsByPolicy"] = "組織によって常に保護: {0}",
        ["settings.labelsNote"] = "監視対象アプリ、USB ドライブ、プリンターを通じてこの PC から持ち出してはならないファイルの Microsoft 秘密度ラベル (Purview): 1 行に 1 つ、ラベル名またはラベル ID を入力します (例: 社外秘、極秘)。ブラウザー拡張機能と共有されます。",
        ["settings.linkShared"] = "ブラウザー拡張機能と共有: 保護のオン/オフ、言語、最小重大度、カテゴリ、ルール パック、オフライン モード、許可リスト {0} 件、カスタム ルール {1} 件、無効な検出器 {2} 件。",
        ["settings.mode.block"] = "ブロック",
        ["settings.mode.monitor"] = "監視 (履歴に記録)",
        ["settings.mode.off"] = "オフ",
        ["settings.mode.warn"] = "警告",
        ["settings.printBlockedApps"] = "ブロック モードで常に印刷ジョブを取り消すアプリ (コンマ区切り):",
        ["settings.printMode"] = "監視対象アプリからの印刷",
        ["settings.strictness"] = "アプリごとの厳しさ",
        ["settings.strictnessNote"] = "1 行に 1 つ (例: \"WhatsApp = relaxed\"、\"claude = strict\")。strict はすべて、relaxed は高と重大のリスクのみを検出し、off はそのアプリの確認をオフにします。",
        ["settings.terms"] = "社内用語",
        ["settings.termsNote"] = "プロジェクトのコード名、顧客名、社内サーバー名: 1 行に 1 つ。大文字と小文字を区別せず単語単位で照合し、機密として扱います。ブラウザー拡張機能と共有されます。",
        ["settings.updatedFromBrowser"] = "この設定はブラウザー拡張機能から更新されたところです (最新の変更が優先されます)。",
        ["settings.usbMode"] = "USB やリムーバブル ドライブにコピーされたファイル",
        ["snooze.title"] = "{1} で「{0}」を検出しない",
        ["tray.about"] = "BravoVel について…",
        ["tray.appListManaged"] = "保護するアプリは会社が選びます。",
        ["tray.clipFormatsLost"] = "BravoVel は {0} のメッセージをクリップボード経由で読み取りました。クリップボードのテキスト、HTML、RTF、ファイル、画像は元に戻しましたが、他のアプリの形式は戻せませんでした。",
        ["tray.clipSync"] = "スマートフォンとクリップボードを同期",
        ["tray.focusLostEnter"] = "{0} の入力欄をもう一度クリックし、Enter キーを押して送信してください。",
        ["tray.focusLostMasked"] = "マスクしたテキストがクリップボードにあります。{0} の入力欄をもう一度クリックして Ctrl+V キーを押してください。",
        ["tray.focusLostMaskedEnter"] = "マスクしたメッセージがクリップボードにあります。{0} の入力欄をもう一度クリックし、すべて選択してから Ctrl+V、続いて Enter キーを押してください。",
        ["tray.focusLostPaste"] = "{0} の入力欄をもう一度クリックし、Ctrl+V キーを押して貼り付けてください。",
        ["tray.imageNotPasted"] = "画像は貼り付けられませんでした。機密テキストが画像のどこにあるか BravoVel が特定できませんでした。その部分をトリミングするかぼかしてから、もう一度貼り付けてください。",
        ["tray.injectFailed"] = "BravoVel がキーをアプリに再送信できなかったため、このセッションではそのキーのインターセプトを停止しました (詳細は操作ログ)。",
        ["tray.latest"] = "最新の警告の詳細…",
        ["tray.managedBy"] = "{0} が管理",
        ["tray.maskedOnClipboard"] = "クリップボードには元のテキストではなく、マスクしたコピーが入っています。",
        ["tray.notProtectedApp"] = "{0} は保護されていません",
        ["tray.pairPhone"] = "スマートフォンをペアリング…",
        ["tray.protectApp"] = "このアプリを保護",
        ["tray.protectAppAdded"] = "{0} を保護するようになりました。",
        ["tray.protectAppDone"] = "{0} は保護されています",
        ["tray.protectAppNamed"] = "このアプリを保護 ({0})",
        ["tray.protectAppRemoved"] = "{0} の保護をやめました。",
        ["tray.redact"] = "文書を墨消し…",
        ["tray.syncCompany"] = "会社の設定を今すぐ同期",
        ["tray.unprotectAppNamed"] = "このアプリの保護をやめる ({0})",
    };
}
