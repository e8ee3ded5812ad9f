/*
 * Gives the Chinese source text of the panorama code in the player's language: the text itself
 * when the UI culture is Chinese or when it has no entry, otherwise its English entry, with the
 * same placeholders.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Public {
    public static class Language {
        private static readonly Dictionary<string, string> _english = new Dictionary<string, string> {
            { "全景截图正在生成中", "A panorama is already being captured" },
            { "未找到可用摄像机，无法截图", "No usable camera found, cannot capture" },
            { "开始生成全景截图 {0}x{1}", "Capturing a {0}x{1} panorama" },
            { "全景截图已保存: ", "Panorama saved: " },
            { "全景截图失败: ", "Panorama capture failed: " },
            { "未找到全景图文件", "Panorama file not found" },
            { "上传失败", "Upload failed" },
            { "上传成功", "Upload succeeded" }
        };

        public static string _(string text) {
            string english;
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" || !_english.TryGetValue(text, out english)) {
                return text;
            }

            return english;
        }
    }
}
