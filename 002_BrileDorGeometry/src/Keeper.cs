using System;
using System.Collections.Generic;
using System.Linq;

using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry
{
    /// <summary>
    /// This class is responsible for all book keeping work and provide inquiring interface for external modules and methods
    /// </summary>
    class Keeper<T>
    {
        /// <summary>
        /// The core of the whole class, a <c>List</c> of routes of materials to implement all work
        /// </summary>
        List<T[]> routesPlanned;
        /// <summary>
        /// Record the log of all procedure planned
        /// </summary>
        string logTuckIn;

        /// <summary>
        /// Preexisting translations assigned to the objects of the current route
        /// </summary>
        internal HVector[] translationsPreexist;

        /// <summary>
        /// Access method to provide log of all procedure planned
        /// </summary>
        public string TuckInLog
        {
            get { return logTuckIn; }
        }
        /// <summary>
        /// Erase all log recorded
        /// </summary>
        internal void ClearLog()
        { logTuckIn = ""; }

        /// <summary>
        /// Flag to indicate if new material decline to pack
        /// </summary>
        internal bool flagTerminated;

        /// <summary>
        /// Access method to provide current route
        /// </summary>
        public T[] CurrentRoute
        {
            // Copies the last route so a caller editing the returned array cannot change the
            // stored route.
            get {return new List<T>(routesPlanned.Last()).ToArray(); }
        }

        /// <summary>
        /// Parametric construction
        /// </summary>
        /// <param name="matsStart">An <c>enumerable</c> to indicate start material packed in mold</param>
        public Keeper(IEnumerable<T> matsStart)
        {
            // The first route holds the starting materials and fixes the pocket count for every
            // later route, since new routes are sized from routesPlanned[0].
            routesPlanned = new List<T[]>();
            routesPlanned.Add(matsStart.ToArray());

            ClearLog();
            flagTerminated = false;
        }

        /// <summary>
        /// Get the number of complete/finished routes
        /// </summary>
        public int NoOfFullRoute
        {
            get { int cnt = 0;
                // Counts every stored route, including the starting one, that has no empty pocket.
                foreach (var mem in routesPlanned) if (CheckIfRouteFull(mem)) cnt++; return cnt; }
        }

        /// <summary>
        /// Access method to provide all routes planned
        /// </summary>
        public List<List<T>> AllRoutes
        {
            get { List<List<T>> toRet = new List<List<T>>();
                // Each route is copied into a new list, so editing the result leaves the stored
                // routes untouched.
                foreach (var mem in routesPlanned) toRet.Add(new List<T>(mem));
                return toRet;
            }
        }
        /// <summary>
        /// Tuck in material into pockets provided for it
        /// </summary>
        /// <param name="indItem">Index of the pocket</param>
        /// <param name="matToTuckIn">The material to be tucked in / pack into the pocket</param>
        /// <returns>If the material was tucked in and planning may go on</returns>
        public bool TuckIn(int indItem, T matToTuckIn)
        {
            // Once a repeated route has been found, every later tuck-in is refused.
            if (flagTerminated) return false; // Route planning not needed anymore

            T[] routeCurr = routesPlanned.Last();
            // A full last route is kept as it is and a new empty route is opened, so only the last
            // route is ever filled.
            if (CheckIfRouteFull(routeCurr))
            {
                routeCurr = GenerateNullMatrixArray();
                routesPlanned.Add(routeCurr);
            }
            // An occupied pocket is never overwritten; the caller must pop it out first.
            if( routeCurr[indItem] != null) return false; // Pocket not empty for tuckin
            routeCurr[indItem] = matToTuckIn;
            // The repeat check runs only when the route has just become full and a previous route
            // exists to compare with.
            if (Keeper<T>.CheckIfRouteFull(routeCurr) && routesPlanned.Count > 1)
            {
                // The translations assigned to the old route no longer apply once this route is
                // full, so they are dropped until SetPreexistTranslation runs again.
                translationsPreexist = null;

                bool flagIdentical = true;
                // Pockets are compared one by one with the route before; a single difference is
                // enough to keep planning.
                for (int i = 0; i < routeCurr.Length && flagIdentical; i++)
                    if (!routeCurr[i].Equals(routesPlanned[routesPlanned.Count - 2][i]))
                        flagIdentical = false;

                if (flagIdentical)
                {
                    WriteLog("Identical route recognized" + Environment.NewLine);
                    BrileDor.Tools.Utility.DebugWriteLine("Identical route recognized");
                    Terminate();

                    // The repeated route is removed, so the last stored route is again the one it
                    // repeated, and false tells the caller to stop.
                    routesPlanned.Remove(routeCurr);
                    return false;
                }
            }
            return true;
        }
        internal void Terminate()
        { flagTerminated = true; }

        /// <summary>
        /// Check if the route has no spare room
        /// </summary>
        /// <param name="routeToCheck">Route given to check</param>
        /// <returns>If it is full truth is returned if not false</returns>
        public static bool CheckIfRouteFull(T[] routeToCheck)
        {
            // An empty pocket holds null, so for value types this always returns true.
            foreach (var mem in routeToCheck) if (mem == null) return false;
            return true;
        }

        /// <summary>
        /// Access method to provide position of the object at the pocket
        /// </summary>
        /// <param name="indItem">The index of the pocket</param>
        /// <returns>The object of the current route if present, otherwise the one of the previous route</returns>
        public T GetPreviousPos(int indItem)
        {
            if (routesPlanned.Last()[indItem] != null) return routesPlanned.Last()[indItem];
            // Falls back to the previous route; with only the starting route stored and an
            // empty pocket there is none, so the empty value is returned.
            if (routesPlanned.Count < 2) return default(T);
            return routesPlanned[routesPlanned.Count - 2][indItem];
       }
        private T[] GenerateNullMatrixArray()
        {
            T[] toRet = new T[routesPlanned[0].Length];
            // Every pocket starts as default(T), which reads as empty for reference types.
            for (int i = 0; i < routesPlanned[0].Length; toRet[i] = default(T), i++) ;
            return toRet.ToArray();
        }
        /// <summary>
        /// Make a space for the object of the pocket
        /// </summary>
        /// <param name="indItem">Index of the pocket</param>
        public bool PopOutPos(int indItem)
        {
            // Returns false when the pocket is already empty, so callers can tell whether anything
            // was removed.
            if (routesPlanned.Last()[indItem] == null) return false;
            routesPlanned.Last()[indItem] = default(T);
            return true;
        }
        /// <summary>
        /// Record the log
        /// </summary>
        /// <param name="str">The string to record in the log</param>
        public void WriteLog(string str)
        {
            BrileDor.Tools.Utility.DebugWriteLine("[ RoutePlanner, Keeper WriteLog ]: " + str);
            logTuckIn += str;
        }

        /// <summary>
        /// Wrapper generic method to create some room if asked for but algo failed
        /// </summary>
        /// <param name="indItem">Index of the pocket to make space at</param>
        /// <param name="dirAscend">If the index should be ascended to make room</param>
        /// <param name="spaceToMake">The number of pockets to be cleared</param>
        /// <returns>If process went through without a hitch</returns>
        public bool MakeSpaceAt(int indItem, bool dirAscend, int spaceToMake)
        {
            int dirAscentInt = (dirAscend) ? 1 : -1;
            // Only the far end of the range is checked; indItem itself is assumed to be in range.
            if (indItem + dirAscentInt * spaceToMake < 0 || !(indItem + dirAscentInt * spaceToMake < routesPlanned[0].Length)) return false; // Check for out of range case
            // The loop runs spaceToMake + 1 times, starting at indItem itself, so clearing 2 from
            // index 3 upward empties pockets 3, 4 and 5.
            for(int i = 0; i <= spaceToMake; PopOutPos(indItem + dirAscentInt * i), i++) ;

            return true;
        }

        /// <summary>
        /// Access method to provide a list of indices of pocket where no tuck has been done in the current route
        /// </summary>
        /// <returns>The list of indices</returns>
        public ICollection<int> GetUntuckedInCurrentRoute()
        {
            SortedSet<int> toRet = new SortedSet<int>();
            for (int i = 0; i < routesPlanned[0].Length; i++)
                if (CurrentRoute[i] == null) toRet.Add(i);
            return toRet;
        }
        /// <summary>
        /// Mutator method to assign preexisting translations once the current route is full
        /// </summary>
        /// <param name="transGiven"></param>
        /// <returns></returns>
        public bool SetPreexistTranslation(IEnumerable<HVector> transGiven)
        {
            // Translations are accepted only for a full route, which matches TuckIn clearing them
            // when a route fills.
            if (!Keeper<T>.CheckIfRouteFull(CurrentRoute)) return false;
            logTuckIn += string.Format("Route packed and preexist translation assigned!{0}",Environment.NewLine);
            translationsPreexist = transGiven.ToArray();
            string toPrint = "";
            int i = 0;
            // Uses the count of transGiven, so it should match the pocket count for
            // GetPreexistTranslationAt to index correctly.
            for (i = 0; i < transGiven.Count(); 
                toPrint += string.Format("{0, 5:0.000}   " , translationsPreexist[i].Length),i++) ;
            Utility.DebugWriteLine(toPrint);
            return true;
        }

        /// <summary>
        /// Acessor method to provide preexisting translation to seat the object within the polygon
        /// </summary>
        /// <param name="indItem"></param>
        /// <returns></returns>
        public HVector GetPreexistTranslationAt(int indItem)
        {
            // Gives a default HVector while no translations are assigned, so callers always get a
            // vector.
            if (translationsPreexist == null) return new HVector();
            else return translationsPreexist[indItem];
        }
    }
}
