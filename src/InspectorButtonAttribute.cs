/*
 * Field attribute naming a method for an inspector button; each instance takes its width from the
 * static default at construction, and the width can be changed per use.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class InspectorButtonAttribute : PropertyAttribute
{
    public readonly string MethodName;

    private float _buttonWidth = kDefaultButtonWidth;
    public static float kDefaultButtonWidth = 80f;

    public InspectorButtonAttribute(string MethodName)
    {
        this.MethodName = MethodName;
    }

    public float ButtonWidth
    {
        get
        {
            return _buttonWidth;
        }
        set
        {
            _buttonWidth = value;
        }
    }
}
