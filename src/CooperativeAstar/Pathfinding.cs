/*
 * Path turns an ordered list of Cell3D cells into a chain of Step objects, one per pair of
 * neighbouring cells, then builds a paused DOTween path on the vehicle's transform through the
 * step positions. The tween is initialised at once so SplineLength can be measured. StepPoints
 * also sums TotalDuration, and these two totals are the denominators of the two progress methods.
 * DescribePath renders the cell list as readable text with direction words. NCKey bundles a node,
 * an integer t and a persistence flag, and prints them in rich-text form.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using DG.Tweening;

namespace CooperativeAstar
{
	public class Path
	{
		public List<Cell3D> c3d;
		public List<Step> steps;
		public List<NCKey> reservations;
		public int step_count;
		public bool cantMove = false;
		public Agent.Vehicle vehicle;
		public float SplineLength;
		public float TotalDuration;
		public Tween mytween;
		public Vector3[] spline_pts;
		public List<string> debugNodes;
		
		//Debug Constructor for fake Paths
		public Path( ) 
		{}
		
		public Path( List<Cell3D> cells , Agent.Vehicle vehicle , List<string> debugNodes = null)
		{
			this.c3d = cells;
			this.vehicle = vehicle;
            // BuildSteps must run before DOPath, because StepPoints reads steps and step_count and
            // sets TotalDuration as a side effect.
            this.BuildSteps();
            // The curve is CatmullRom while the vehicle's AircraftMovement is entering a runway
            // and Linear otherwise; the tween is created paused, so nothing moves until it is
            // played.
            mytween = vehicle.transform.DOPath(StepPoints(),5.0f,((vehicle.GetComponent<Agent.AircraftMovement>().isEnteringRunway)? PathType.CatmullRom : PathType.Linear),PathMode.TopDown2D,50,Color.red).Pause<DG.Tweening.Core.TweenerCore<Vector3, DG.Tweening.Plugins.Core.PathCore.Path, DG.Tweening.Plugins.Options.PathOptions>>();
			// PathLength only gives a valid length after the tween has been initialised, which is
			// why ForceInit comes before it.
			mytween.ForceInit();         
			SplineLength = mytween.PathLength();
			this.debugNodes = debugNodes;
        }
		
		public int repath_index
		{
			// This is half the step count, but never below 4: 6 steps give 4 and 20 steps give 10.
			get { return Mathf.Max( (step_count / 2) ,4 ); }
		}
		
		void BuildSteps()
        {
            steps = new List<Step>();
            // N cells give N-1 steps, and each step links cell i-1 to cell i; a list of one or
            // zero cells gives no steps.
            for (int i = 1; i < c3d.Count; i++) { //skipping 0
                steps.Add(new Step(this, c3d[i-1], c3d[i]));
            }
            step_count = steps.Count;
            for (int i = 0; i < step_count; i++) {
            	steps[i].number = i;
            	steps[i].Destination = steps[i].end.isDestination;
            	if (i < step_count - 1) { steps[i].next = steps[i+1]; }
            	if (i > 1) { steps[i].prev = steps[i-1]; }
            }
        }
		
		public float time_percent_complete( Step currentStep )
		{
			float time = 0;
			for (int i = 0; i < step_count; i++)
            {
                if (steps[i] == currentStep)
                {
                	// Elapsed time is the durations of earlier non-paused steps plus the finished
                	// fraction of this step; with durations 2 and 3 and the second step half done,
                	// the result is (2+1.5)/5 = 0.7.
                	return ( time + currentStep.timePercentDone * currentStep.Duration ) / TotalDuration;
                }
                if (steps[i].Pause == false) { time += steps[i].Duration; }
            }
            // A step not in this path gives 0.
            return 0;
		}
		
		public float percent_complete( Step currentStep )
		{
			float distance = 0;
			for (int i = 0; i < step_count; i++)
            {
                float stepsize;
                // Each step counts as its end node's size in distance, and paused steps add none.
                if (steps[i].Pause) { stepsize = 0.0f; } else { stepsize = steps[i].end.node.size; }
                if (steps[i] == currentStep)
                {
                    return ( distance + currentStep.timePercentDone * stepsize ) / SplineLength;
                }
                distance += stepsize;
            }
            return 0;
		}
		
		public Vector3[] StepPoints()
        {
            Vector3[] output = new Vector3[step_count+1];
            TotalDuration = 0;
            List<Vector3> unique_points = new List<Vector3>();
            for (int i = 0; i < step_count; i++)
            {
                output[i] = steps[i].start.node.position;
                // A point is dropped if it equals the previous point, so waits on the same node
                // add no zero-length segment to the tween.
                if ((unique_points.Count==0)||(unique_points[unique_points.Count-1]!=output[i])) { unique_points.Add(output[i]); }
                TotalDuration += (((steps[i].Pause)?0f:steps[i].Duration));
                if (i == step_count-1)
                {
                    output[i+1] = steps[i].end.node.position;
                    if ((unique_points.Count==0)||(unique_points[unique_points.Count-1]!=output[i+1])) { unique_points.Add(output[i+1]); }
                }
            }
            return unique_points.ToArray();
        }
		
		public void cleanup()
		{
            if (steps != null)
            {
                foreach (Step s in steps) { s.cleanup(); }
            }
        }
		
		public override string ToString()
		{
			return DescribePath();
		}
		
		public string DescribePath()
		{
			string s = string.Empty;
			int L = c3d.Count;
			if (L > 0) {
				s += c3d[0].ToString("START");
				s += "\n";
				for (int i = 1; i < L; i++) {
					string word = word_neighbor( c3d[i-1], c3d[i] );
					if (word == "SELF") { word = "WAIT"; }
					s += c3d[i].ToString( word ); s += " ";
                    s += ((c3d[i].wasEphemeralEdge) ? " <color=red>EPHEMERAL EDGE</color>" : string.Empty);
					s += " g="; 
                    s += c3d[i].gCost;
                    s += " ";
					s += ((c3d[i].isDestination)? "<b>DESTINATION</b>" : string.Empty);
					s += ((i-1 == repath_index)? " <b><color=red>repath</color></b>" : string.Empty);
					s += "\n";
				}
			}
			return s;
		}
		
		string word_neighbor( Cell3D start, Cell3D next )
		{
			if (start.node == next.node) { return "SELF"; }
            if (next.node.position == start.node.position)
                return "<color=red><b>ERROR</b></color>";
			Vector2 vec = ((next.node.position) - (start.node.position));
			float unsignedDX = Mathf.Abs( vec.x );
			float unsignedDY = Mathf.Abs( vec.y );
			// Only the larger axis is kept, and a tie keeps x: (1,1) reads as EAST.
			if (unsignedDY > unsignedDX) { vec.x = 0f; } else { vec.y = 0f; }
			if (vec.x > 0) {return "EAST";} //+x
			if (vec.x < 0) {return "WEST";} //-x
			if (vec.y > 0) {return "NORTH";} //-z
			if (vec.y < 0) {return "SOUTH";} //+z
			else { return next.node.position.ToString(); } //should never happen
		}
		

	}
	
	public struct NCKey
	{
		public Node node;
		public int t;
        public bool isPersistent;
		
		public NCKey( Node node, int t = 0 , bool isPersistent = false )
		{
			this.node = node;
			this.t = t;
            this.isPersistent = isPersistent;
		}
		
		public override string ToString()
		{
			string s = "NCKey{";
			s += "<b>" + node.ToString() + "</b>";
			s += " t=" + t;
			s += ((isPersistent)?" <color=green>PERSISTENT</color>":string.Empty);
			s += "}";
			return s;
		}
	}
}
