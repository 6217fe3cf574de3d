/// <summary>
/// Fills the hover box itself when the mouse is over its object.
/// </summary>
public interface ICustomHover {
    string Hover_Heading();
    string Hover_SubHeading();
    string Hover_OtherText();
}
