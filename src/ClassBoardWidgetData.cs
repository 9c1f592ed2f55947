/*
 * Declares the data shapes the widget works with, plus a helper for reading loosely typed JSON
 * object trees. Js turns dictionary and array objects into typed values, returning empty or zero
 * defaults instead of throwing when a key is missing, null or of the wrong type. Lesson, SeqItem
 * and Msg are plain holders whose defaults stand until their fields are filled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace ClassBoardWidget
{
    // JSON 对象树取值辅助
    static class Js
    {
        /// <summary>
        /// Any input that is not a dictionary, null included, yields a fresh empty dictionary, so
        /// chained lookups never need null checks.
        /// </summary>
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public static object[] Arr(Dictionary<string, object> d, string key)
        {
            // Accepts both object[] and ArrayList as arrays; anything else, or a missing key,
            // gives an empty array.
            object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return new object[0];
            object[] a = v as object[]; if (a != null) return a;
            ArrayList l = v as ArrayList; if (l != null) return l.ToArray();
            return new object[0];
        }
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }
        public static int Int(Dictionary<string, object> d, string key)
        {
            // Parses the value's text form, so both a numeric 12 and the string "12" work, but 3.5
            // or "abc" yield 0.
            object v; int n; return d != null && d.TryGetValue(key, out v) && v != null && int.TryParse(v.ToString(), out n) ? n : 0;
        }
        public static bool Bool(Dictionary<string, object> d, string key)
        {
            // Only text that bool.TryParse accepts counts, such as true or "True"; 1 and "1" give
            // false.
            object v; bool b; return d != null && d.TryGetValue(key, out v) && v != null && bool.TryParse(v.ToString(), out b) ? b : false;
        }
    }

    // ------------------------- 数据模型 -------------------------
    sealed class Lesson
    {
        public string Name = "";
        public string Short = "";
        public string Start = "";
        public int Dur = 40;
        public int StartMin = -1;
        /// <summary>
        /// With Dur 40 and StartMin 480, EndMin is 520. With the unset StartMin of -1 it reads 39,
        /// so StartMin has to be checked first.
        /// </summary>
        public int EndMin { get { return StartMin + Dur; } }
    }

    // 顶栏要显示的一条内容
    sealed class SeqItem
    {
        public Rectangle Rect;        // 本次绘制的命中测试区域
        public int Kind;               // 条目类型
        public bool IsChip;            // 是否为带底色的「药丸」胶囊
        public string TextA = "";
        public string TextB = "";
    }

    sealed class Msg
    {
        public int Id;
        public string Kind = "text";   // text / voice / file
        public string Content = "";
        public string Sender = "";
        public string Time = "";
        public string Style = "center";
        public bool Urgent;
        public string FileUrl = "";
        public string FileName = "";
        public long FileSize;
        public string FileExt = "";
        /// <summary>
        /// An exact, case-sensitive match, so "Voice" is not treated as voice.
        /// </summary>
        public bool IsVoice { get { return Kind == "voice"; } }
    }
}
