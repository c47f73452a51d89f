/*
 * Builds per-language key-to-text tables from JSON files and answers lookups in the game's current
 * language. Initialize runs Reload once, lazily from the first T call if not earlier; Reload
 * rebuilds the shared Tables and MissingWarned state by copying defaults into the user folder,
 * loading the plugin folder and then the user folder, then validating against English and logging
 * a summary. CurrentLanguage polls the raw game language on a timer and passes changes through
 * NormalizeLanguage, and the same normalisation is applied to file names so both sides meet on one
 * name. FontCandidates and SampleCharacter switch on that normalised name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace MovingPlatform
{
    // 游戏内多语言翻译表。翻译文件外置、不写死进代码：
    //   * 插件默认翻译：与可执行程序集同一目录下的 translations\*.json
    //   * 用户自定义：<BepInEx config>\moving_platform\*.json
    //     （启动时把插件默认文件复制过去，已存在的不覆盖；扫描时用户文件覆盖/补充默认）
    //
    // 翻译文件名为 Valheim 原生 Localization.GetSelectedLanguage() 返回的语言名
    //（"English"、"Chinese"、"ChineseTrad"、"Russian"、"German" 等），内容为 key → 文本。
    // 当前语言统一规范化成 Valheim 原生名（大小写不敏感、兼容简称/BCP47，如 zh-CN、pt-br）。
    // 找不到当前翻译时，繁体先回退简体，再回退 "English" 表，最后直接显示键名。
    internal static class Lang
    {
        /// <summary>
        /// Also the reference table in Validate: other languages are checked for every key English
        /// has.
        /// </summary>
        internal const string FallbackLanguage = "English";
        /// <summary>
        /// Seconds of unscaled time between reads of the game's selected language.
        /// </summary>
        private const float LanguagePollInterval = 0.5f; // 当前语言是否改变的检测间隔
        private const string FileExtension = ".json";
        private const string TranslationsFolder = "translations";
        private const string UserConfigFolder = "moving_platform"; // <BepInEx config>/moving_platform/*.json

        // 语言 → (key → text)
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // 缺失的 key 只告警一次
        private static readonly HashSet<string> MissingWarned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Changes only when a poll sees a raw string different from the last one seen.
        /// </summary>
        private static string _currentLanguage = FallbackLanguage;
        private static string _systemLanguage; // 游戏 Localization 未就绪时的后备（首次需要时缓存）
        /// <summary>
        /// Compared against Time.unscaledTime, so pausing or time scaling does not delay polling.
        /// </summary>
        private static float _nextLanguagePoll;
        /// <summary>
        /// Starts null and RawLanguage never returns null or empty, so the first poll always
        /// normalises.
        /// </summary>
        private static string _rawLanguage; // 最近一次观察到的原始语言串
        /// <summary>
        /// Guards only Initialize; calling Reload directly rebuilds the tables again.
        /// </summary>
        private static bool _initialized;

        internal static string CurrentLanguage
        {
            get // 节流到 LanguagePollInterval，不做逐帧 NormalizeLanguage
            {
                if (Time.unscaledTime >= _nextLanguagePoll)
                {
                    // The next poll time advances only when a poll is due, so a language switch
                    // can take up to 0.5 s to appear.
                    _nextLanguagePoll = Time.unscaledTime + LanguagePollInterval;
                    var raw = RawLanguage();
                    // Ordinal comparison of the raw string means NormalizeLanguage runs only on an
                    // actual change.
                    if (!string.Equals(raw, _rawLanguage, StringComparison.Ordinal))
                    {
                        _rawLanguage = raw;
                        _currentLanguage = NormalizeLanguage(raw);
                    }
                }

                return _currentLanguage;
            }
        }

        internal static string TranslationsFolderPath
        {
            get
            {
                string assemblyDirectory = null;
                // Location is an empty string for an assembly loaded from bytes, which sends
                // control to the plugins fallback below.
                var location = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(location))
                    assemblyDirectory = Path.GetDirectoryName(location);

                if (string.IsNullOrEmpty(assemblyDirectory))
                {
                    // 程序集位置不可用时回退到 <plugins>/moving_platform
                    var plugins = Paths.PluginPath ?? ".";
                    assemblyDirectory = Path.Combine(plugins, UserConfigFolder);
                }

                return Path.Combine(assemblyDirectory, TranslationsFolder);
            }
        }

        internal static string UserTranslationsFolderPath
        {
            get
            {
                // Without a BepInEx config path the folder resolves under the working directory.
                var configPath = Paths.ConfigPath ?? ".";
                return Path.Combine(configPath, UserConfigFolder);
            }
        }

        internal static void Initialize()
        {
            if (_initialized) return;
            // The flag is set before Reload, so a T call made while loading does not start a
            // second load.
            _initialized = true;
            Reload();
        }

        internal static void Reload()
        {
            Tables.Clear();
            // Clearing MissingWarned lets a key that is still missing warn once more after a
            // reload.
            MissingWarned.Clear();

            // Copying comes first so fresh defaults already exist in the user folder; loading the
            // user folder last makes its values win for keys in both.
            EnsureUserTranslations();
            LoadExternalTables(TranslationsFolderPath, "插件默认");
            LoadExternalTables(UserTranslationsFolderPath, "用户自定义");

            Validate();
            LogSummary();
        }

        internal static string T(string key)
        {
            // Null or empty keys give an empty string and no warning.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            if (!_initialized) Initialize();

            var language = CurrentLanguage;
            if (TryGet(language, key, out var text)) return text;
            // 找不到繁体时先回退简体，而不是繁体直接退英文
            if (string.Equals(language, "ChineseTrad", StringComparison.Ordinal) && TryGet("Chinese", key, out text)) return text;
            if (!string.Equals(language, FallbackLanguage, StringComparison.Ordinal)
                && TryGet(FallbackLanguage, key, out text))
                return text;

            // HashSet.Add is false for a key already warned, so each missing key warns once per
            // load; the key itself is returned, e.g. "base_name" when no table has it.
            if (MissingWarned.Add(key))
                Warn($"缺少翻译键 \"{key}\"（当前语言 {language}），已回退为键名");
            return key;
        }

        internal static string T(string key, params object[] args)
        {
            var text = T(key);
            // With no arguments the text skips formatting, so literal braces in it are kept.
            if (args == null || args.Length == 0) return text;
            try
            {
                // Invariant culture keeps '.' decimals whatever the system locale: text "{0} m"
                // with 1.5 gives "1.5 m".
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                // A malformed placeholder or an index beyond the arguments leaves the unformatted
                // text.
                return text;
            }
        }

        // 按当前原生语言列出优先使用的字体族名。
        internal static string[] FontCandidates()
        {
            // Matches normalised names, so a game language of "zh-TW" selects the ChineseTrad
            // list.
            switch (CurrentLanguage)
            {
                case "Chinese":
                    return new[] { "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Source Han Sans SC", "Arial" };
                case "ChineseTrad":
                    return new[] { "Microsoft JhengHei", "PMingLiU", "MingLiU", "Microsoft YaHei", "Arial" };
                case "Japanese":
                    return new[] { "Yu Gothic UI", "Yu Gothic", "Meiryo", "MS Gothic", "Microsoft YaHei", "Arial" };
                case "Korean":
                    return new[] { "Malgun Gothic", "Gulim", "Batang", "Microsoft YaHei", "Arial" };
                // 其他语言
                default:
                    return new[] { "Arial", "Segoe UI", "Noto Sans", "Microsoft YaHei" };
            }
        }

        // “中”在 CJK 字体集合里最常见；拉丁语系用 'A' 即可。
        internal static char SampleCharacter()
        {
            switch (CurrentLanguage)
            {
                case "Chinese":
                case "ChineseTrad":
                    return '中';
                case "Japanese":
                    return 'あ';
                case "Korean":
                    return '가';
                case "Russian":
                    return 'Я';
                default:
                    return 'A';
            }
        }

        // 把游戏语言字符串映射到 Valheim 原生语言文件名。
        // 兼容大小写不敏感、下划线/连字符/点号分隔符、BCP47 代码、常见简称（zh-CN、pt-br 等）。
        internal static string NormalizeLanguage(string language)
        {
            // Null or empty input maps to English.
            if (string.IsNullOrEmpty(language)) return FallbackLanguage;

            var trimmed = language.Trim();
            // 去掉常见分隔符，转小写比较
            var simple = new StringBuilder(trimmed.Length);
            foreach (var c in trimmed)
            {
                // Separators and parentheses are dropped before lowercasing: "pt-BR" becomes
                // "ptbr", "zh_CN" becomes "zhcn", "Chinese (Traditional)" becomes
                // "chinesetraditional".
                if (c == ' ' || c == '_' || c == '-' || c == '.' || c == '(' || c == ')') continue;
                simple.Append(char.ToLowerInvariant(c));
            }
            var key = simple.ToString();

            // ToLowerInvariant keeps accented and non-Latin letters, so "Français" compacts to
            // "français" and matches its own case label.
            switch (key)
            {
                // 原生语言名（大小写不敏感）
                case "chinese": case "chinesesimplified": case "chinesesimp": case "chineseprc":
                case "zh": case "zhcn": case "zhhans": case "schinese": case "简体中文": case "中文":
                    return "Chinese";
                case "chinesetraditional": case "chinesetrad": case "zhcht": case "zhtw":
                case "zhhant": case "tchinese": case "繁體中文": case "繁体中文":
                    return "ChineseTrad";
                case "english": case "en": case "enus": case "engb": case "englishus":
                    return FallbackLanguage;
                case "japanese": case "ja": case "jp": case "日本語":
                    return "Japanese";
                case "korean": case "ko": case "kr": case "한국어":
                    return "Korean";
                case "russian": case "ru": case "русский":
                    return "Russian";
                case "german": case "de": case "deutsch":
                    return "German";
                case "french": case "fr": case "francais": case "français":
                    return "French";
                case "spanish": case "es": case "espanol": case "español":
                    return "Spanish";
                case "italian": case "it": case "italiano":
                    return "Italian";
                case "polish": case "pl": case "polski":
                    return "Polish";
                case "portuguese": case "pt": case "ptbr": case "portuguesebrazilian":
                case "brazilianportuguese":
                    return "Portuguese_Brazilian";
                case "turkish": case "tr": case "turkce": case "türkçe":
                    return "Turkish";
                case "ukrainian": case "uk": case "ua": case "українська":
                    return "Ukrainian";
                case "dutch": case "nl": case "nederlands":
                    return "Dutch";
                case "swedish": case "sv": case "svenska":
                    return "Swedish";
                case "danish": case "da": case "dansk":
                    return "Danish";
                case "norwegian": case "no": case "nb": case "norsk":
                    return "Norwegian";
                case "czech": case "cs": case "cestina": case "čeština":
                    return "Czech";
                case "hungarian": case "hu": case "magyar":
                    return "Hungarian";
                case "romanian": case "ro": case "romana": case "română":
                    return "Romanian";
                case "thai": case "th": case "ไทย":
                    return "Thai";
                case "vietnamese": case "vi": case "tiếngviệt":
                    return "Vietnamese";
                case "indonesian": case "id": case "bahasaindonesia":
                    return "Indonesian";
                case "finnish": case "fi": case "suomi":
                    return "Finnish";
                case "greek": case "el": case "ελληνικά":
                    return "Greek";
            }

            // 无法识别的语言名：原样返回，让上层回退到匹配语言的表/English。
            return trimmed;
        }

        private static string RawLanguage()
        {
            try
            {
                // Exceptions from reading the game's Localization are swallowed so lookups still
                // work before it exists.
                var instance = Localization.instance;
                if (instance != null)
                {
                    var selected = instance.GetSelectedLanguage();
                    // An empty selection falls through to the system language.
                    if (!string.IsNullOrEmpty(selected)) return selected;
                }
            }
            catch (Exception)
            {
                // Localization 可能还没初始化。
            }

            // The system language is detected once and cached; it is used only while the game
            // reports no language.
            return _systemLanguage ?? (_systemLanguage = DetectSystemLanguage());
        }

        // 把系统语言映射到原生语言名，其余一律归到 English。
        private static string DetectSystemLanguage()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.ChineseSimplified:
                case SystemLanguage.Chinese:
                    return "Chinese";
                case SystemLanguage.ChineseTraditional:
                    return "ChineseTrad";
                case SystemLanguage.Japanese:
                    return "Japanese";
                case SystemLanguage.Korean:
                    return "Korean";
                case SystemLanguage.Russian:
                    return "Russian";
                case SystemLanguage.German:
                    return "German";
                case SystemLanguage.French:
                    return "French";
                case SystemLanguage.Spanish:
                    return "Spanish";
                case SystemLanguage.Italian:
                    return "Italian";
                case SystemLanguage.Polish:
                    return "Polish";
                case SystemLanguage.Portuguese:
                    // Portuguese maps to the Brazilian table, the only Portuguese name
                    // NormalizeLanguage produces.
                    return "Portuguese_Brazilian";
                case SystemLanguage.Turkish:
                    return "Turkish";
                case SystemLanguage.Ukrainian:
                    return "Ukrainian";
                case SystemLanguage.Dutch:
                    return "Dutch";
                case SystemLanguage.Swedish:
                    return "Swedish";
                case SystemLanguage.Danish:
                    return "Danish";
                case SystemLanguage.Norwegian:
                    return "Norwegian";
                case SystemLanguage.Czech:
                    return "Czech";
                case SystemLanguage.Hungarian:
                    return "Hungarian";
                case SystemLanguage.Romanian:
                    return "Romanian";
                case SystemLanguage.Thai:
                    return "Thai";
                case SystemLanguage.Vietnamese:
                    return "Vietnamese";
                case SystemLanguage.Indonesian:
                    return "Indonesian";
                case SystemLanguage.Finnish:
                    return "Finnish";
                case SystemLanguage.Greek:
                    return "Greek";
                default:
                    return FallbackLanguage;
            }
        }

        private static bool TryGet(string language, string key, out string text)
        {
            text = null;
            // Empty values count as missing, so a blank entry falls back exactly like an absent
            // key.
            return !string.IsNullOrEmpty(language)
                && Tables.TryGetValue(language, out var table)
                && table != null
                && table.TryGetValue(key, out text)
                && !string.IsNullOrEmpty(text);
        }

        private static void LoadExternalTables(string folder, string label)
        {
            // A missing folder is reported as info, not a warning, and loading continues with the
            // other folder.
            if (!Directory.Exists(folder))
            {
                Info($"未找到{label}翻译目录（{folder}）");
                return;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(folder, "*" + FileExtension);
            }
            catch (Exception e)
            {
                Warn($"枚举{label}翻译目录 {folder} 失败：{e.Message}");
                return;
            }

            // Sorting fixes the load order: if "Chinese.json" and "zh-CN.json" both exist, both
            // merge into Chinese and the later file, "zh-CN.json", wins on shared keys.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var rawLanguage = Path.GetFileNameWithoutExtension(file); // 语言文件名即原生语言名
                try
                {
                    AddTable(rawLanguage, File.ReadAllText(file, Encoding.UTF8), file);
                }
                catch (Exception e)
                {
                    // A failed read is logged and the remaining files still load.
                    Warn($"读取{label}翻译 {file} 失败：{e.Message}");
                }
            }
        }

        // 把插件自带的默认翻译复制到 BepInEx/config/moving_platform/，
        // 方便用户直接编辑/自建语言文件。已存在的用户文件绝不覆盖。
        private static void EnsureUserTranslations()
        {
            var userFolder = UserTranslationsFolderPath;
            try
            {
                // CreateDirectory does nothing for an existing folder; on failure copying is
                // skipped but Reload still loads both folders.
                Directory.CreateDirectory(userFolder);
            }
            catch (Exception e)
            {
                Warn($"创建用户翻译目录 {userFolder} 失败：{e.Message}");
                return;
            }

            var pluginFolder = TranslationsFolderPath;
            if (!Directory.Exists(pluginFolder)) return;

            string[] pluginFiles;
            try
            {
                pluginFiles = Directory.GetFiles(pluginFolder, "*" + FileExtension);
            }
            catch (Exception e)
            {
                Warn($"枚举插件翻译目录 {pluginFolder} 失败：{e.Message}");
                return;
            }

            foreach (var file in pluginFiles)
            {
                var target = Path.Combine(userFolder, Path.GetFileName(file));
                // Existing user files are never replaced, so edits survive; default keys missing
                // from an older user copy still come from the plugin table loaded before it.
                if (File.Exists(target)) continue;
                try
                {
                    File.Copy(file, target);
                    Info($"已复制默认翻译到 {target}");
                }
                catch (Exception e)
                {
                    Warn($"复制翻译 {file} → {target} 失败：{e.Message}");
                }
            }
        }

        private static void AddTable(string rawLanguage, string text, string source)
        {
            if (string.IsNullOrEmpty(rawLanguage)) return;

            // Normalising the file name lets "zh-CN.json" merge into the Chinese table.
            var language = NormalizeLanguage(rawLanguage);
            Dictionary<string, string> table;
            string parseError;
            // A parse failure skips the whole file, leaving keys from files loaded earlier for
            // that language untouched.
            if (!SimpleJson.TryParseStringMap(text, out table, out parseError))
            {
                Warn($"翻译文件解析失败（{source}，语言 {language}）：{parseError}");
                return;
            }

            Dictionary<string, string> existing;
            // Tables for one language are merged rather than replaced, which is how the user
            // folder overlays the plugin folder.
            if (!Tables.TryGetValue(language, out existing))
            {
                existing = new Dictionary<string, string>(StringComparer.Ordinal);
                Tables[language] = existing;
            }

            var count = 0;
            foreach (var pair in table)
            {
                // 以 "//" 开头的键视为注释，跳过
                if (pair.Key.StartsWith("//", StringComparison.Ordinal)) continue;
                // Later files overwrite shared keys one by one; keys only in earlier files remain.
                existing[pair.Key] = pair.Value;
                // Counts every non-comment entry, including ones that overwrite an earlier value.
                count++;
            }

            Info($"载入 {language} ← {source}（{count} 条）");
        }

        // 校验各语言表相对 English 的缺键
        private static void Validate()
        {
            // Reload 已先扫描默认、再扫描用户自定义目录；
            // 用户自建语言文件自动覆盖/补充默认。
            if (Tables.Count == 0)
            {
                Warn("没有加载到任何翻译（插件默认目录与用户自定义目录都为空）");
                return;
            }

            // "base_name" is the probe key; if English lacks it or its value is empty, the
            // per-language comparison is skipped.
            if (!TryGet(FallbackLanguage, "base_name", out _))
            {
                Warn("回退语言 English 没有有效翻译，其他语言缺键时会直接显示键名");
                return;
            }

            // The successful probe above ensures the English table exists for this indexer.
            var english = Tables[FallbackLanguage];
            var missing = new List<string>();
            foreach (var pair in Tables)
            {
                if (string.Equals(pair.Key, FallbackLanguage, StringComparison.Ordinal)) continue;
                missing.Clear();
                foreach (var key in english.Keys)
                {
                    // Only key presence is checked, so an empty value passes here even though
                    // TryGet treats it as missing.
                    if (!pair.Value.ContainsKey(key)) missing.Add(key);
                }

                if (missing.Count == 0) continue;
                // Sorting gives a stable key order in the warning text.
                missing.Sort(StringComparer.Ordinal);
                Warn($"{pair.Key} 缺少 {missing.Count} 个键（回退英文）：{string.Join(", ", missing.ToArray())}");
            }
        }

        private static void LogSummary()
        {
            var builder = new StringBuilder();
            foreach (var pair in Tables)
            {
                if (builder.Length > 0) builder.Append("，");
                builder.Append(pair.Key).Append(' ').Append(pair.Value.Count).Append(" 条");
            }

            // Reading CurrentLanguage here also runs a poll if one is due.
            Info($"翻译表：{(builder.Length > 0 ? builder.ToString() : "空")}；当前语言 {CurrentLanguage}；"
                + $"插件目录 {TranslationsFolderPath}；用户目录 {UserTranslationsFolderPath}");
        }

        private static void Info(string message)
        {
            // Before the plugin logger is set, messages go to Unity's Debug log instead.
            var log = MovingPlatformPlugin.Log;
            if (log != null) log.LogInfo("[Lang] " + message);
            else Debug.Log("[Lang] " + message);
        }

        private static void Warn(string message)
        {
            var log = MovingPlatformPlugin.Log;
            if (log != null) log.LogWarning("[Lang] " + message);
            else Debug.LogWarning("[Lang] " + message);
        }
    }
}
