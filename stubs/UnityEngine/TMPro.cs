// Stand-in for the Unity engine (TMPro): a plain replacement written for the Birdheim example and tests.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public enum TextAlignmentOptions { }
    public enum TextOverflowModes { }
    public enum TextWrappingModes { }
    public enum FontStyles { }
}
