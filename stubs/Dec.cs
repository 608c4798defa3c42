/*
 * STAND-IN for the game's dec library. A dec is a named piece of game content; the game puts each
 * dec it makes or loads into the Database with Add, and code looks decs up by type and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dec
{
    public class Dec
    {
        public string DecName { get; set; }

        /// <summary>Called once after the whole database is loaded.</summary>
        public virtual void PostLoad(Action<string> reporter) { }
    }

    public static class Database
    {
        internal static readonly List<Dec> All = new List<Dec>();

        public static T Add<T>(T dec) where T : Dec
        {
            lock (All) All.Add(dec);
            return dec;
        }
    }

    public static class Database<T> where T : Dec
    {
        /// <summary>The dec of this type (or a subtype) with that name, or null.</summary>
        public static T Get(string name) => List.FirstOrDefault(d => d.DecName == name);

        public static T[] List
        {
            get { lock (Database.All) return Database.All.OfType<T>().ToArray(); }
        }
    }
}
