/*
 * Holds one shared System.Random in a static field.
 */
using UnityEngine;
using System;

public class RandomInstance {

	public static System.Random rand = new System.Random ();

	public RandomInstance () {}
}
