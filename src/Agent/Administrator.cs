/*
 * Lets administrator agents claim and keep one office zone each. Idle_Enter runs as a loop that
 * checks every 15 game minutes. A fired administrator releases its office and leaves. One without
 * an office takes the first claimable office zone and walks to it. One that has an office drops it
 * once the office no longer records it as owner or no longer resolves to the same zone. GetData
 * and ReturnData carry the office through saved agent data, and GetCount counts administrators by
 * game object name.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Agent {
    public class Administrator : BaseAgent {
        private OfficeZone MyOffice;

        [HideInInspector]
        public int MaxAllowed = 1;

        public Administrator() {
        }

        protected override void Awake() {
            base.Awake();
            mm.smoothPath = false;
            mm.hackNoForces = true;
            mm.useforces = true;
            mm.diagonalsEnabled = true;
        }

        /// <summary>
        /// Reuses the given data object or makes a new one, lets the base class fill the shared
        /// fields, then adds the office reference.
        /// </summary>
        public override object GetData(object obj = null) {
            AdministratorAgentData data;
            if (obj == null)
                data = new AdministratorAgentData();
            else
                data = obj as AdministratorAgentData;
            data = (base.GetData(data)) as AdministratorAgentData;
            data.MyOffice = MyOffice;
            return data;
        }

        public override void ReturnData(object obj) {
            base.ReturnData(obj);
            var data = obj as AdministratorAgentData;
            MyOffice = (data).MyOffice;
        }

        /// <summary>
        /// A match needs both the Administrator type and a game object name equal to admin_type.
        /// For example, with two "CFO" objects of which only one holds an office, require_office
        /// true returns 1 and false returns 2.
        /// </summary>
        public static int GetCount(string admin_type = "CFO", bool require_office = false) {
            int num = 0;
            for (int index = 0; index < Game.current.agents.Count; ++index) {
                if (Game.current.agents[index] is Administrator && admin_type == Game.current.agents[index].gameObject.name) {
                    if (!require_office || (Game.current.agents[index] as Administrator).MyOffice != null)
                        ++num;
                }
            }
            return num;
        }

        public override void InspectActivate(GameObject tab) {
            tab.GetComponent<UITab>().AddButton("Fire ($" + FirePrice.ToString("0") + ")", new UnityAction(FireWorker));
        }

        public IEnumerator Idle_Enter() {
            while (true) {
                if (isFired) {
                    if (MyOffice != null) {
                        MyOffice.OfficeOwner = null;
                        MyOffice = null;
                    }
                    // The Overwrite transition replaces the idle state, and yield break ends this
                    // loop so the release above runs only once.
                    fsm.ChangeState(State.LeaveAirport, MonsterLove.StateMachine.StateTransition.Overwrite, true);
                    yield break;
                }
                // The else branch checks an office that is already held, or handles a failed
                // search. The office is kept only while it still names this agent as owner, has
                // cells, and its first cell still resolves to this same zone. Otherwise the office
                // is released so the next pass can search again.
                if (MyOffice == null && FindOffice())
                    mm.MoveTo(MyOffice);
                else if (!(MyOffice != null && MyOffice.OfficeOwner == this && (MyOffice.coordinates.Count > 0 && Zone.FindAt(MyOffice.coordinates[0]) == MyOffice))) {
                    if (MyOffice != null) {
                        MyOffice.OfficeOwner = null;
                        MyOffice = null;
                    }
                }
                yield return Util.WaitForGameMinutes(15);
            }
        }

        /// <summary>
        /// Returns true only when a new claim succeeded. Zones are tried in the order ZonesByType
        /// returns them, and the first one whose Claim accepts wins.
        /// </summary>
        private bool FindOffice() {
            if (MyOffice != null)
                return false;
            foreach (OfficeZone officeZone in Game.current.Map().ZonesByType(Zone.ZoneType.Office)) {
                if (officeZone.Claim(this)) {
                    MyOffice = officeZone;
                    return true;
                }
            }
            return false;
        }

        protected class AdministratorAgentData : BaseAgentData {
            public OfficeZone MyOffice;
        }
    }
}
