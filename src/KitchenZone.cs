/*
 * Keeps a list of the cash registers this kitchen serves and updates it through assignment
 * callbacks; a RetailCashRegister is the only type that can be assigned to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
[Serializable]
public class KitchenZone : Zone, IAssignable {
    public List<RetailCashRegister> CashRegistersServed = new List<RetailCashRegister>();
    public KitchenZone(ZoneType t) : base(t) { }
    /// <summary>
    /// On unassignment, a non-register casts to null, so Remove does nothing. On assignment, a
    /// register is added only if it is not already in the list.
    /// </summary>
    public void OnAssignment(IAssignable other, bool created) {
        if(!created) CashRegistersServed.Remove(other as RetailCashRegister);
        else if(other is RetailCashRegister && !CashRegistersServed.Contains(other as RetailCashRegister))
            CashRegistersServed.Add(other as RetailCashRegister);
    }
    public List<Type> AssignableTo() {
        List<Type> types = new List<Type>();
        types.Add(typeof(RetailCashRegister));
        return types;
    }
    public string Name { get { return "Kitchen"; } }
    public GameObject gameObject { get { return textObject; } }
}
