/*
 * Pairs a construction material with a required quantity, which dismantling splits into stacks.
 */
using System;

[Serializable]
public class RequiredMaterialSet
{
    public int Quantity;
    public ConstructionMaterial Material;
}
