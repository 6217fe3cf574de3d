// Stands in for TextMesh Pro's TMPro.TextMeshProUGUI: text shown on a UI canvas. It holds its values;
// nothing is drawn.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
