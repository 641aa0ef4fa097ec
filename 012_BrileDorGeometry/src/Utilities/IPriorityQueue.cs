/*
 * Priority-queue contract over comparable items: it adds PopHead and a read-only positional
 * indexer to ICollection.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.Geometry.Utilities
{
    public interface IPriorityQueue<T> : ICollection<T> where T : IComparable
    {

        #region Methods

        T PopHead();

        #endregion

        #region Properties

        T this[int index] { get; }

        #endregion
    }
}
