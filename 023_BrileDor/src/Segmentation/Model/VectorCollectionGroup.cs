/*
 * Keeps several lists of HVector points and ties together points that lie within JunctionThreshold
 * of each other, so moving one point moves its linked points too. Each link key packs the list
 * index above bit 16 and the point index below it. A Content change carrying DataChangedEventArgs
 * copies the changed point into every linked point. Adding, removing, resetting or replacing items
 * rebuilds all links from scratch, since the packed indexes may no longer hold.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using BrileDor.Tools;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;

namespace BrileDor.Segmentation.Model
{
    public class VectorCollectionGroup : CommonBase
    {
        protected IList<IList<HVector>> groups = new List<IList<HVector>>();
        /// <summary>
        /// Maps a packed key to the packed keys linked to it, with each link stored in both
        /// directions; for example list 2, point 5 packs to (2 &lt;&lt; 16) + 5 = 131077.
        /// </summary>
        protected IDictionary<int, ICollection<int>> junctions = new Dictionary<int, ICollection<int>>();

        public void AddCollection(IList<HVector> newCollection)
        {
            groups.Add(newCollection);
            if (newCollection is INotifyCollectionChanged newColl)                
                newColl.CollectionChanged += OnCollectChanged;
            
            if (newCollection is INotifyPropertyChanged prop)
                prop.PropertyChanged += OnConteChanged;
            
            // Links for the new list are built at once with the current JunctionThreshold; a later
            // threshold change has no effect until OnCountChanged rebuilds them.
            RefreshJunction(newCollection, (short)(groups.Count - 1));
        }

        private void OnConteChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Content")
            {
                // The cast requires a Content event to carry DataChangedEventArgs; a plain
                // PropertyChangedEventArgs throws InvalidCastException.
                OnCollectionChanged(sender, (DataChangedEventArgs)e);
                this.NotifyPropertyChanged("Content");
            }
        }

        private void OnCollectChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    this.OnCountChanged(sender, e);
                    this.NotifyPropertyChanged("Size");
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // Replace rebuilds links but raises no Size change, since the count stays the
                    // same; Move is not handled at all.
                    this.OnCountChanged(sender, e); break;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Size":
                    this.OnCountChanged(sender, e);
                    this.NotifyPropertyChanged("Size");
                    break;
                case "Content":
                    this.OnCollectionChanged(sender, (DataChangedEventArgs)e);
                    this.NotifyPropertyChanged("Content");
                    break;
            }
        }

        private void RefreshJunction(IList<HVector> newCollection, short lineIndex)
        {
            if (newCollection.Count == 0) return;

            // A list whose first and last points are within the threshold is closed, so its two
            // ends are linked to each other. With the default threshold of 0, only exactly equal
            // points link, and a one-point list links that point to itself.
            if ((newCollection[0]-newCollection[newCollection.Count-1]).Length <= JunctionThreshold)
            {
                AddJunction(lineIndex << 16, (lineIndex << 16) + (newCollection.Count - 1));
                AddJunction((lineIndex << 16) + (newCollection.Count - 1), lineIndex << 16);
            }
            for (short index = 0; index < newCollection.Count; index++)
            {
                int currId = (lineIndex << 16) + index;
                // Only lists with a lower index are scanned; because links are added both ways, a
                // full rebuild in index order still records every pair from both sides.
                for (short gId = 0; gId < lineIndex; gId++)
                {
                    if (groups[gId] != newCollection)
                        for (short iId = 0; iId < groups[gId].Count; iId++)
                        {
                            if ((newCollection[index] - groups[gId][iId]).Length <= JunctionThreshold)
                            {
                                AddJunction(currId, (gId << 16) + iId);
                                AddJunction((gId << 16) + iId, currId);
                                // Each point links to at most one point per other list, the first
                                // one found within the threshold.
                                break;
                            }
                        }
                }
            }
        }

        private void AddJunction(int mainKey, int associatedKey)
        {
            if (!junctions.ContainsKey(mainKey))
            {
                junctions.Add(mainKey, new List<int>());
            }

            // Duplicates are not filtered, so linking the same pair twice adds two entries.
            junctions[mainKey].Add(associatedKey);
        }

        public void OnCountChanged(object sender, EventArgs e)
        {
            // Packed keys hold point positions, which shift when items are added or removed, so
            // all links are dropped and rebuilt for every list.
            junctions.Clear();
            for (short i = 0; i < groups.Count; i++)
            {
                RefreshJunction(groups[i], i);
            }
        }

        private void OnCollectionChanged(object sender, DataChangedEventArgs e)
        {
            if (!(sender is IList<HVector> group)) return;
            if (e is null) return;

            // IndexOf finds which list raised the change; for a list not in groups it returns -1,
            // and then no key matches.
            short gId = (short)groups.IndexOf(group);
            int localId = (gId << 16) + e.Index;
            if (junctions.ContainsKey(localId))
            {
                foreach (int iId in junctions[localId])
                {
                    // Unpacks each linked key, iId >> 16 for the list and iId & 0xffff for the
                    // point, and writes the changed point there; 131077 gives list 2, point 5.
                    groups[iId >> 16][iId & 0xffff] = group[e.Index];
                }
            }
        }

        /// <summary>
        /// Returns the underlying list; lists added through it get no handlers and no links, which
        /// only AddCollection sets up.
        /// </summary>
        public ICollection<IList<HVector>> Groups { get { return groups; } }

        /// <summary>
        /// Defaults to 0 and is compared with the Length of the difference between two points.
        /// </summary>
        public double JunctionThreshold { get; set; }
    }
}
