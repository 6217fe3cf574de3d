/*
 * Keeps a space-time table of reservations keyed by NCKey (a node and a timestep), each mapped to
 * the Cell3D that holds it. A second index lists, per node, the persistent keys, and each one
 * locks its node from its timestep onward. Register(Path) walks a path's cells, takes over keys
 * held by other vehicles when the node isn't locked, kicks those vehicles, and records the keys on
 * both the table and the path. The other Register overloads add keys with no conflict checks.
 * IsAvailableForMe and IsNodeLockedForMe decide whether a vehicle may occupy a node at a timestep.
 * PurgeExpired drops only non-persistent keys, so persistent keys leave only through Release.
 */
using System.Collections;
using System.Collections.Generic;
using Agent;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CooperativeAstar
{
    public class ReservationTable
    {
        /// <summary>
        /// Maps NCKey to Cell3D. The value is null when a key was registered without a vehicle.
        /// Lookups rely on NCKey's own equality and hashing.
        /// </summary>
        private Hashtable reservations;
        /// <summary>
        /// For each node, the persistent keys on it. Register and Release keep this in step with
        /// reservations, and the lock checks below read only this index.
        /// </summary>
        public Dictionary<Node, List<NCKey>> persistentReservations = new Dictionary<Node, List<NCKey>>();

        public ReservationTable()
        {
            this.reservations = new Hashtable();
        }

        /// <summary>
        /// Returns the table held by Game.current, not one made by this constructor, so a table
        /// created with new is separate from it.
        /// </summary>
        public static ReservationTable instance
        {
            get
            {
                return Game.current.reservationTableA3D;
            }
        }
        
        /** @STATS */
        public int Count => reservations.Count;
        
        /** Mutator Methods */
        public void Register(
            List<NCKey> keys, Vehicle v = null
        ) {
            // Each key goes through the single-key overload, so keys already present are skipped
            // and no conflict checks run.
            foreach (NCKey key in keys) 
            {
                Register(key, v);
            }
        }

        public void Register(Path path)
        {
            // Replaces the path's key list, so keys from an earlier registration of this path
            // object are no longer tracked on it.
            path.reservations = new List<NCKey>();

            // Vehicles that lose a key are gathered here and kicked only after every cell has been
            // processed, each once because of Distinct.
            List<Vehicle> invalidated = new List<Vehicle>();
            foreach (Cell3D cell in path.c3d)
            {
                // Stamps every cell with the path's vehicle, so cell.vehicle and path.vehicle are
                // the same vehicle in the checks below.
                cell.vehicle = path.vehicle;
                foreach (NCKey key in cell.reservations)
                {
                    
                    /*
                     * CONFLICT RESOLUTION LOGIC HERE
                     * must first see if the slot is locked
                     */
                    bool node_is_locked = IsNodeLockedForMe(key.node, key.t, cell.vehicle);            
                    // A key already held on a node that isn't locked for this vehicle is taken
                    // from its other holder. The key leaves both the table and that vehicle's own
                    // path list. Keys this vehicle already holds are left alone.
                    if (
                        Contains(key) &&
                        !node_is_locked
                    ) {
                        Cell3D otherCell = GetCell(key);
                        if (
                            otherCell != null &&
                            otherCell.vehicle != null &&
                            otherCell.vehicle != path.vehicle /* NO SELF COLLISIONS */
                        ) {
                            invalidated.Add(otherCell.vehicle);
                            Release(key);
                            if (otherCell.vehicle.am.path != null &&
                                otherCell.vehicle.am.path.reservations != null)
                            {
                                otherCell.vehicle.am.path.reservations.Remove(key);
                            }
                            
                        }
                    }
                    
                    // A persistent key on a node that another vehicle has locked at or before this
                    // timestep makes the vehicle kick itself and stop. Keys already added for
                    // earlier cells stay registered.
                    if (key.isPersistent && node_is_locked)
                    {
                        Debug.Log(path.vehicle.FormattedVIN() + "<b>Self Kicking</b>, node is locked.", cell.vehicle.gameObject);
                        cell.vehicle.am.Kick();
                        return;
                    }
                    else if (!IsAvailableForMe(key.node, key.t, cell.vehicle) && cell.depth <= path.repath_index)
                    {
                        // we should absolutely never reach here
                        // if we do its a matter of bad decisions moving me often
                        cell.vehicle.am.Kick();
                        Debug.Log(path.vehicle.FormattedVIN() + "<b>Self Kicking</b>, node is locked.", cell.vehicle.gameObject);
                        return;
                    }

                    // The first holder keeps the entry. When the key is still present (for example
                    // because this vehicle already held it), the table is not changed and the key
                    // is not added to the new path list.
                    if (!reservations.ContainsKey(key))
                    {
                        reservations.Add(key, cell);
                        path.reservations.Add(key);
                    }

                    // Persistent keys are also indexed by node, and the Contains check keeps the
                    // node's list free of duplicates.
                    if (key.isPersistent)
                    {
                        if (!persistentReservations.ContainsKey(key.node))
                        {
                            persistentReservations[key.node] = new List<NCKey>();
                        }

                        if (!persistentReservations[key.node].Contains(key))
                        {
                            persistentReservations[key.node].Add(key);
                        }
                    }
                }
            }

            // Kicking comes last, so the evicted vehicles react only after this path's keys are
            // fully in the table.
            if (invalidated.Count > 0)
            {
                foreach (Vehicle v in invalidated.Distinct())
                {
                    v.am.Kick();
                }
            }
        }

        /// <summary>
        /// Adds a key with no conflict resolution. With no vehicle the value stored is null.
        /// IsAvailableForMe then reports the key as taken for every vehicle, and a persistent
        /// null-valued key locks its node for every vehicle.
        /// </summary>
        public void Register(
            NCKey key, Vehicle v = null
        ) {
            if (!reservations.ContainsKey(key))
            {
                if (v == null)
                {
                    reservations.Add(key, null);
                }
                else
                {
                    // Wraps the key in a new Cell3D with CellDirection.None so that later checks
                    // can compare against its vehicle.
                    Cell3D newCell = new Cell3D(key.node, key.t, CellDirection.None);
                    newCell.vehicle = v;
                    reservations.Add(key, newCell);
                }
            }

            if (key.isPersistent)
            {
                if (!persistentReservations.ContainsKey(key.node))
                {
                    persistentReservations[key.node] = new List<NCKey>();
                }

                if (!persistentReservations[key.node].Contains(key))
                {
                    persistentReservations[key.node].Add(key);
                }
            }
        }

        /// <summary>
        /// The node's persistent list is indexed directly, so a persistent key is expected to have
        /// been registered first, which creates that list.
        /// </summary>
        public void Release(NCKey key)
        {
            reservations.Remove(key);

            if (key.isPersistent)
            {
                persistentReservations[key.node].Remove(key);
            }
        }

        /**
         * Release all of our indexes !! :)
         */
        public void Release(List<NCKey> invalidated)
        {
            // A null or empty list does nothing.
            if (invalidated == null || invalidated.Count == 0)
            {
                return;
            }

            foreach (NCKey key in invalidated)
            {
                reservations.Remove(key);

                if (key.isPersistent)
                {
                    persistentReservations[key.node].Remove(key);
                }
            }
        }

        /// <summary>
        /// Works in two stages. A node locked for this vehicle is refused first. Then the
        /// non-persistent key is looked up, and a held key is free only if this vehicle holds it or
        /// the holder's PathingPriority is lower. Example: holder 3 and caller 5 gives true, while
        /// holder 5 and caller 5 gives false. A null vehicle or a null cell makes any held key
        /// unavailable.
        /// </summary>
        public bool IsAvailableForMe(Node node, int timestep, Vehicle vehicle, bool do_debug = false
        ) {
            if (IsNodeLockedForMe(node, timestep, vehicle))
            {
                if (do_debug)
                {
                    Cell3D cell =
                        WhoHasMeLockedOut(node, timestep, vehicle);
                    Debug.Log(vehicle.FormattedVIN()+"Node was locked for me. Hrm...  Cell as follows: ");
                    if (cell != null)
                    {
                        Debug.Log("Cell: " +
                                  cell.ToString(string.Empty, 1)); 
                    }

                }
                return false;
            }
            
            NCKey key = new NCKey(node, timestep, false);

            if (
                Contains(key)
            ) {
                // Refresh cell
                Cell3D cell = GetCell(key);
                if (
                        vehicle == null ||
                        cell == null ||
                        (
                            (cell.vehicle != vehicle) &&
                            (vehicle == null || cell.vehicle.am.PathingPriority >= vehicle.am.PathingPriority)
                        )
                    ) {
                    if (do_debug)
                    {
                        Debug.Log(vehicle.FormattedVIN()+"Cell taken, not by me, and their pri was >= ours. Cell as follows:");
                        if (cell != null)
                        {
                            Debug.Log("Cell: " +
                                          cell.ToString(string.Empty, 1));
                        }
                    }
                    
                    return false;

                }
            }

            return true;
        }

        /// <summary>
        /// Locked when any persistent key on the node starts at or before t and isn't in ignored.
        /// Example: a key at t=10 locks queries at 10 and 12 but not at 9. Locks never run out with
        /// time; only Release ends them.
        /// </summary>
        public bool IsNodeLocked(Node node, int t, List<NCKey> ignored=null)
        {
            if (!persistentReservations.ContainsKey(node))
            {
                return false;
            }

            foreach (NCKey key in persistentReservations[node])
            {
                if (key.t <= t)
                {
                    if (ignored == null || !ignored.Contains(key))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as IsNodeLocked, except that keys whose cell belongs to ignored_vehicle are
        /// skipped. A key with no cell still counts as a lock, and with no vehicle given every key
        /// counts.
        /// </summary>
        public bool IsNodeLockedForMe(Node node, int t, Vehicle ignored_vehicle = null)
        {
            if (!persistentReservations.ContainsKey(node))
            {
                return false;
            }

            foreach (NCKey key in persistentReservations[node])
            {
                if (key.t <= t)
                {
                    Cell3D cell = GetCell(key);
                    if (ignored_vehicle == null ||
                        cell == null ||
                        cell.vehicle != ignored_vehicle)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same test as IsNodeLockedForMe but returns the first matching cell. Null comes
        /// back both when nothing locks the node and when the locking key has no cell.
        /// </summary>
        public Cell3D WhoHasMeLockedOut(Node node, int t, Vehicle ignored_vehicle = null)
        {
            if (!persistentReservations.ContainsKey(node))
            {
                return null;
            }

            foreach (NCKey key in persistentReservations[node])
            {
                if (key.t <= t)
                {
                    Cell3D cell = GetCell(key);
                    if (ignored_vehicle == null ||
                        cell == null ||
                        cell.vehicle != ignored_vehicle)
                    {
                        return cell;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Scans the whole table and collects the keys on this node with timesteps in (t, t +
        /// t_delta_max]. Example: t=5 with the default gives 6 through 1005. Nodes are compared by
        /// reference, because the object casts bypass any == overload.
        /// </summary>
        public List<NCKey> AllFutureCollisions(
            Node node, int t, int t_delta_max = 1000
        ) {
            List<NCKey> retVal = new List<NCKey>();

            foreach (DictionaryEntry reservation in this.reservations) {
                NCKey key = (NCKey)reservation.Key;
                if ((object)key.node == (object)node &&
                    key.t > t &&
                    key.t <= (t + t_delta_max)
                ) {
                    retVal.Add(key);
                }
            }

            return retVal;
        }

        /** @ACCESSORS */
        public Cell3D GetCell(NCKey key)
        {
            // Returns null both for an absent key and for a key registered without a vehicle.
            if (Contains(key))
            {
                return (Cell3D)reservations[key];
            }
            return null;
        }

        /** @CONDITIONALS */
        public bool Contains(NCKey key)
        {
            if (
                reservations.ContainsKey(key)
            ) {
                return true;
            }
            return false;
        }
        
        /** @FORMATTING */
        public List<NCKey> ReservedNow(out List<NCKey> pendingPersistent
        ) {
            // Takes the step from GameTimer.CurrentTimeStep. With a current step of 20, a
            // non-persistent key at 19 is left out, a persistent key at 15 is returned, and a
            // persistent key at 25 goes only to pendingPersistent.
            pendingPersistent = new List<NCKey>();
            List<NCKey> retVal = new List<NCKey>();
            int currentTimeStep = GameTimer.CurrentTimeStep;

            foreach (DictionaryEntry reservation in this.reservations) {
                NCKey key = (NCKey)reservation.Key;
                if (key.t == currentTimeStep
                    || (key.isPersistent && key.t <= currentTimeStep)  // allow active persistent, but cache future persistent
                ) {
                    retVal.Add(key);
                }

                if (key.isPersistent && key.t > currentTimeStep)
                {
                    pendingPersistent.Add(key);
                }

            }

            return retVal;
        }

        /// <summary>
        /// Removes non-persistent keys older than the current step. Keys are collected first
        /// because a Hashtable can't be changed while it is being enumerated. Persistent keys stay,
        /// and the paths' own key lists are not touched.
        /// </summary>
        public void PurgeExpired()
        {
            List<NCKey> to_delete = new List<NCKey>();
            int currentTimeStep = GameTimer.CurrentTimeStep;
            foreach (DictionaryEntry reservation in this.reservations)
            {
                NCKey key = (NCKey) reservation.Key;
                if (!key.isPersistent && key.t < currentTimeStep)
                {
                    to_delete.Add(key);
                }
            }

            foreach (NCKey key in to_delete)
            {
                reservations.Remove(key);
            }
        }
    }
}
