// Stand-in for the Unity engine (UnityEngine.UI): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.EventSystems.UIBehaviour { }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class Text : MaskableGraphic { }
    public class Selectable : UnityEngine.EventSystems.UIBehaviour { }
    public class Button : Selectable { }
    public class Outline : UnityEngine.EventSystems.UIBehaviour { }
}
