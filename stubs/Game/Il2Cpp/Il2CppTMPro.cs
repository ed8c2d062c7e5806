// Stands in for the game's text component (Il2CppTMPro) and for the namespaces Il2Cpp and Il2CppUMA.CharacterSystem that only a `using` names.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Center = 514, Bottom = 1026 }

    public class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset { }

    /// <summary>Text that is kept, not drawn.</summary>
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; }

        public float fontSize { get; set; } = 36f;

        public TMP_FontAsset font { get; set; }

        public TextAlignmentOptions alignment { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public bool richText { get; set; } = true;
    }

    public class TextMeshPro : TMP_Text { }
}

namespace Il2Cpp
{
    /// <summary>Only here so that `using Il2Cpp;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}

namespace Il2CppUMA.CharacterSystem
{
    /// <summary>Only here so that `using Il2CppUMA.CharacterSystem;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}
