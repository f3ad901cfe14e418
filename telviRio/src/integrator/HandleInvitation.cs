/*
 * Sends a batch of people to the server for invitation and keeps the response keys whose entry
 * reports status 200. It then narrows the server's client status list down to those keys. Invite
 * must run before Handle. Otherwise the set is still empty and Handle returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace telviRio.integrator
{
    public class HandleInvitation
    {
        private readonly CalviTroServerService calviTroServerService;
        public readonly List<K24Person> peopleToInvite;
        public Dictionary<string, InvitationResponseEntry> inviteResult;
        /// <summary>
        /// Compared case-insensitively, so a status email that differs from a response key only in
        /// letter case still matches in Handle.
        /// </summary>
        private HashSet<string> invitedEmailsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<K24Person> statuses;
        public int totalInvitedCount;
        public HandleInvitation(CalviTroServerService calviTroServerService, List<K24Person> peopleToInvite)
        {
            this.calviTroServerService = calviTroServerService;
            this.peopleToInvite = peopleToInvite;
        }
        public void Invite()
        {
            // Returning early leaves inviteResult null and keeps the set and count as they were.
            if (peopleToInvite == null || peopleToInvite.Count == 0)
            {
                return;
            }

            inviteResult = calviTroServerService.inviteManyToK24(this.peopleToInvite);
            this.invitedEmailsSet = new HashSet<string>(
                inviteResult.Where(kvp => kvp.Value.status == 200).Select(kvp => kvp.Key),
                StringComparer.OrdinalIgnoreCase
            );
            this.totalInvitedCount = invitedEmailsSet.Count;
        }
        public List<K24Person> Handle()
        {
            List<K24Person> result = new List<K24Person>();

            statuses = calviTroServerService.GetK24ClientsStatuses();

            foreach (var status in statuses)
            {
                if (invitedEmailsSet.Contains(status.email))
                {
                    // Other status values are dropped, even for invited emails.
                    if (status.invitationStatus == "created" || status.invitationStatus == "activated" || status.invitationStatus == "error")
                    {
                        result.Add(status);
                    }
                }
            } 

            return result;
        }
    }
}
