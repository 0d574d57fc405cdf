// Stand-in device (no Android counterpart): collects the printed screen; views and overlays describe themselves into it.
using System;
using System.Collections.Generic;
using System.Text;
using Android.Views;

namespace StandIn
{
    public sealed class Screen
    {
        readonly StringBuilder text = new StringBuilder();
        List<string> row;
        public string Indent = "";

        // One item: its own line, or a part of the current row's line.
        public void Line(string item)
        {
            if (string.IsNullOrEmpty(item)) return;
            if (row != null) row.Add(item);
            else text.Append(Indent).AppendLine(item);
        }

        public void View(View view) => view?.Describe(this);

        // A list row: "[row n] item  item  item" on one line.
        public void Row(int n, View item, string prefix = null)
        {
            var outer = row;
            row = new List<string>();
            item?.Describe(this);
            var line = "[row " + n + "] " + prefix + string.Join("  ", row);
            row = outer;
            Line(line.TrimEnd());
        }

        public void Nested(Action body)
        {
            var old = Indent;
            Indent += "  ";
            body();
            Indent = old;
        }

        public static string Q(string s) => s == null ? "\"\"" : "\"" + s.Replace("\n", "\\n") + "\"";

        public override string ToString() => text.ToString();
    }

    // An open window above the activity (dialog, popup menu, date picker): shown on the screen, answers the commands.
    internal interface IOverlay
    {
        Android.App.Activity Owner { get; }
        View Root { get; }
        void Describe(Screen s);
        bool DoButton(string which);
        bool DoItem(int index);
        bool DoMenu(string idOrTitle);
        bool DoDate(DateTime date);
        void DoBack();
    }
}
