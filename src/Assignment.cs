/// <summary>
/// One saved assignment between two objects, given by the guids of their Prefabs.
/// </summary>
public class Assignment {
    public int a;
    public int b;

    public Assignment(int a, int b) {
        this.a = a;
        this.b = b;
    }
}
