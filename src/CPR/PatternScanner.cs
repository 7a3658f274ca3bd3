using GTA;
using GTA.Native;

namespace MemManager
{
    /// <summary>
    /// Keeps the one custom help tip: the text that was last given, shown through the game's
    /// help-text natives until the time given with it, counted in game time, has run out.
    /// </summary>
    public static unsafe class PatternScanner
    {
        private static string _text;
        private static int _hideAt;

        public static void InitCustomHelpTip()
        {
            _text = null;
        }

        // text is a zero-terminated ASCII string; time is in milliseconds.
        public static void ShowTimedCustomHelpText(sbyte* text, ulong time)
        {
            _text = new string(text);
            _hideAt = Game.GameTime + (int)time;
        }

        public static void DrawCustomHelpText()
        {
            if (_text == null) return;
            Function.Call(Hash._SET_TEXT_COMPONENT_FORMAT, "STRING");
            Function.Call(Hash._ADD_TEXT_COMPONENT_STRING, _text);
            Function.Call(Hash._DISPLAY_HELP_TEXT_FROM_STRING_LABEL, 0, 0, 1, -1);
        }

        public static void CustomHelpTipTick()
        {
            if (Game.GameTime >= _hideAt) _text = null;
            DrawCustomHelpText();
        }
    }
}
