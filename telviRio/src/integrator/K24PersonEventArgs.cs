/*
 * Carries a list of people as event arguments; the list reference is stored as given.
 */
using System;
using System.Collections.Generic;

namespace telviRio.integrator
{
    public class K24PersonEventArgs : EventArgs
    {
        public List<K24Person> Persons { get; }

        public K24PersonEventArgs(List<K24Person> persons)
        {
            this.Persons = persons;
        }
    }

}
