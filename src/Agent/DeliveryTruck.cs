/*
 * Drives a delivery vehicle to the deliveries zone and spawns a laborer there. The laborer visits
 * each zone from FoodManager's pending-delivery list while carrying a box, refills every retail
 * object that is short of stock, and passes the food cost to the money balance. The states chain
 * Spawned, Idle, MoveToZone, Dropoff and back to Idle, with Idle taking the next zone until none
 * remain. The truck then recalls the laborer and enters Leaving, which drives to the despawn point
 * and clears the spawn flag. GetData and ReturnData copy the truck's fields into and out of a
 * nested data object layered on the base vehicle data.
 */
using System.Collections;
using System.Collections.Generic;
using MonsterLove.StateMachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.EventSystems;

namespace Agent
{
    public class DeliveryTruck : Vehicle
    {
        /// <summary>
        /// Holds the truck's queue, current zone, laborer and box alongside the base vehicle
        /// fields. deliveriesZone is not stored and is found again lazily.
        /// </summary>
        protected class DeliveryTruckAgentData : VehicleAgentData
        {
            public List<Zone> zones;
            public Zone currentZone;
            public BaseAgent dude;

            public Prefab box;
        }
        /// <summary>
        /// The truck's own queue of zones still to visit, which shrinks from the front.
        /// </summary>
        private List<Zone> zones;
        private Zone currentZone;
        /// <summary>
        /// Cached by find_deliveries_zone on first successful lookup.
        /// </summary>
        private Zone deliveriesZone;

        private BaseAgent dude;
        private Prefab box;

        public DeliveryTruck()
        {
        }

        public override object GetData(object obj = null)
        {
            DeliveryTruckAgentData data;

            // The data object is created here when none is passed, so that base.GetData fills this
            // same subclass instance and its result can be cast back.
            if(obj == null)
            {
                data = new DeliveryTruckAgentData();
            }
            else
            {
                data = obj as DeliveryTruckAgentData;
            }

            data = base.GetData(data) as DeliveryTruckAgentData;

            data.zones = this.zones;
            data.currentZone = this.currentZone;
            data.dude = this.dude;
            data.box = this.box;

            return data;
        }


        public override void ReturnData(object obj)
        {
            base.ReturnData(obj);

            DeliveryTruckAgentData data = obj as DeliveryTruckAgentData;

            zones = data.zones;
            currentZone = data.currentZone;
            dude = data.dude;
            box = data.box;
        }

        protected override void Awake()
        {
            base.Awake();
            // Starting in Spawned makes Spawned_Enter the first state coroutine to run.
            initialState = State.Spawned;
        }

        protected override IEnumerator Spawned_Enter()
        {
            if(find_deliveries_zone())
            {
                // The queue is a snapshot taken through ToArray, so later removals from the shared
                // list in Dropoff do not shift this queue.
                zones = new List<Zone>(FoodManager.instance.zonesPendingDelivery.ToArray());

                Vector2 bestPosition = Util.NearestDriveablePosition(this.transform.position, deliveriesZone);
                vm.DriveTo(bestPosition);
                while(!vm.isOnLocation)
                {
                    yield return null;
                }
                fsm.ChangeState(State.Idle);
            }
            else
            {
                // With no deliveries zone, the truck shows a bubble and leaves at once.
                ShowThoughtBubble("zone?");
                fsm.ChangeState(State.Leaving);
            }
        }

        protected override IEnumerator Idle_Enter()
        {
            if(zones.Count > 0)
            {
                if(dude == null)
                {
                    SpawnDude();
                    // After a new laborer is spawned, one game minute passes before the first zone
                    // is started.
                    yield return Util.WaitForGameMinutes(1f);
                }
                // Zones are served first-in first-out.
                currentZone = zones[0];
                zones.RemoveAt(0);
                fsm.ChangeState(State.MoveToZone);
            }
            else
            {
                if(dude != null)
                {
                    // The laborer walks back to the truck and returns to the pool before the truck
                    // leaves.
                    dude.mm.MoveTo(this.transform.position);
                    while(!dude.mm.isOnLocation)
                    {
                        yield return null;
                    }
                    ObjectPool.current.Dispose(dude.gameObject);
                }
                fsm.ChangeState(State.Leaving);
            }
        }

        protected override IEnumerator MoveToZone_Enter()
        {
            // Dropoff destroys and nulls the box, so every zone visit fetches a fresh one.
            if(box == null)
            {
                GameObject boxObject = ObjectPool.current.Fetch("无可放置位/盒子");
                box = boxObject.GetComponent<Prefab>();
                box.gameObject.name = "食物库存";
            }
            dude.GrabObject(box);
            bool success = dude.mm.MoveTo(currentZone);
            while(!dude.mm.isOnLocation)
            {
                yield return null;
            }
            dude.DropObject(box);
            fsm.ChangeState(State.Dropoff);
        }

        protected override IEnumerator Dropoff_Enter()
        {
            // Each object in the zone that has a RetailObject with stock to refill gets a visit.
            foreach(GameObject go in currentZone.AllGameObjects())
            {
                RetailObject retail = go.GetComponent<RetailObject>();
                if(retail != null && retail.NeededToRefill(null) > 0)
                {
                    // Uses the first marker only; a counter that offers the laborer no marker is
                    // skipped.
                    var markers = go.GetComponent<PlaceableObject>().GetPossibleMarkers(dude);
                    if(markers.Count == 0)
                    {
                        continue;
                    }
                    Marker marker = markers[0];
                    dude.mm.MoveTo(marker.worldPosition());
                    while(!dude.mm.isOnLocation)
                    {
                        yield return null;
                    }
                    // The laborer faces the marker's direction and spends 1.5 game minutes
                    // restocking.
                    dude.OnMovement(marker.direction);
                    yield return Util.WaitForGameMinutes(1.5f);

                    // The cost is summed over each food with missing units and priced from the
                    // needed amount before that amount is added. With two foods short by 3 and 5,
                    // the total is Cost(3) + Cost(5).
                    double cost = 0;
                    foreach (FoodCapacity fc in retail.Capacity)
                    {
                        if (fc.Missing > 0)
                        {
                            cost += fc.food.Cost(retail.NeededToRefill(fc.food));
                            retail.Add(fc.food, retail.NeededToRefill(fc.food));
                        }
                    }
                    // This runs once per refilled object. List.Remove returns false when the zone
                    // is already gone.
                    FoodManager.instance.zonesPendingDelivery.Remove(currentZone);

                    // The laborer walks back to the box between objects.
                    dude.mm.MoveTo(box.transform.position);
                    while(!dude.mm.isOnLocation)
                    {
                        yield return null;
                    }
                    yield return Util.WaitForGameMinutes(1f);

                    // The balance is only touched when something was refilled at a nonzero cost.
                    if (cost != 0)
                    {
                        Game.current._money.ChangeBalance(cost, "零售库存");
                    }
                }
            }
            // The box is destroyed rather than pooled, and nulling it makes the next MoveToZone
            // fetch a new one.
            Destroy(box.gameObject);
            box = null;

            // The laborer waits at the deliveries zone, or at the truck if that zone no longer
            // exists.
            if(find_deliveries_zone())
            {
                dude.mm.MoveTo(deliveriesZone);
            }
            else
            {
                dude.mm.MoveTo(this.transform.position);
            }
            while(!dude.mm.isOnLocation)
            {
                yield return null;
            }
            fsm.ChangeState(State.Idle);
        }

        private bool find_deliveries_zone()
        {
            // The lookup runs only until a zone is cached, and the first zone of type Deliveries
            // is taken. The method returns false only when none exists and nothing is cached.
            if (deliveriesZone == null)
            {
                List<Zone> deliveriesZones = Zone.FindByType(Zone.ZoneType.Deliveries);
                if (deliveriesZones.Count == 0)
                {   
                    return false;
                }
                
                deliveriesZone = deliveriesZones[0] as DeliveriesZone;
            }
            return true;
        }

        public override void InspectActivate(GameObject tab)
        {
            base.InspectActivate(tab);
            // This button disposes of the laborer and forces Leaving with an overwrite transition,
            // so the truck departs from whatever state it is in.
            tab.GetComponent<UITab>().AddButton("LEAVE!", () =>
            {
                if(dude != null)
                {
                    ObjectPool.current.Dispose(dude.gameObject);
                } dude = null;
                
                fsm.ChangeState(State.Leaving, StateTransition.Overwrite);
            });
        }

        protected override IEnumerator Leaving_Enter()
        {
            vm.DriveTo(Spawner.instance.DespawnPoint);
            while(!vm.isOnLocation)
            {
                yield return null;
            }
            // Clearing the flag after destruction means FoodManager no longer reports a delivery
            // truck as spawned.
            Destroy(this.gameObject);
            FoodManager.instance.deliveryTruckSpawned = false;
        }

        private void SpawnDude()
        {
            // The configure callback runs on fetch, so the laborer starts with no state and no
            // movement forces, at the truck's position.
            dude = ObjectPool.current.Fetch<BaseAgent>("Staff/Laborer", configure: (staff) => 
            {
                staff.initialState = BaseAgent.State.None;
                staff.mm.hackNoForces = true;
                staff.transform.position = this.transform.position;
            });

            return;
        }
   }
}
