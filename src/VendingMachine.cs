/*
 * Counts uses of a vending machine and turns them into income at RevenuePerUsage each. RunHourly
 * credits the summed revenue of all machines at once and resets their counts. A destroyed machine
 * pays out what it still owes, and the count is saved through GetData and ReturnData.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class VendingMachine : MonoBehaviour, IJsonSaveable {
    // vars
    [HideInInspector]
    public int NumberUsesThisHour;

    public double RevenuePerUsage = 5;
    
    protected class VendingMachineData {
        public int n;
    }
    
    public object GetData (object obj = null) {
        return new VendingMachineData() {n=NumberUsesThisHour};
    }

    public void ReturnData (object obj) {
        // obj must be a VendingMachineData; anything else becomes null through the as-cast, and
        // the next line throws.
        var vmd = (obj as VendingMachineData);
        NumberUsesThisHour = vmd.n;
    }


    public string Inspect (GameObject tab) {
        return "Pending Income: " + RevenueOwed().ToString("C");
    }

    public void InspectActivate (GameObject tab) {
        // debug builds get a button that adds one usage
        if (Debug.isDebugBuild) {
            tab.GetComponent<UITab>().AddButton("+= $"+RevenuePerUsage, () => NumberUsesThisHour+=1);
        }

        
    }
    
    public double RevenueOwed () {
        // With the default of 5 per use, 3 uses this hour owe 15.
        return RevenuePerUsage * NumberUsesThisHour;
    }

    private void OnDestroy () {
        if (Game.isQuitting) { return; }
        if (RevenueOwed() > 0) {
            Game.current._money.ChangeBalance(RevenueOwed(), "Destroyed Vending Machine - Pending Income");

        }
        
    }

    public static void RunHourly() {
        double total = 0;
        foreach (var vm in FindObjectsOfType<VendingMachine>()) {
            total += vm.RevenueOwed();
            vm.NumberUsesThisHour = 0;
            
        }

        if (total > 0) {
            Game.current._money.ChangeBalance(total, "Vending Machine Income");
        }
    }

    GameObject IJsonSaveable.gameObject => this.gameObject;
}
