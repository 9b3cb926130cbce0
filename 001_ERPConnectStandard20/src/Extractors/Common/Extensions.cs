/*
 * Deep-copy helpers for strings and for IDeepCopyable items, lists, NamedLists and collections.
 * Each element is copied by calling ObjectCopyDeep. A null input returns null. The list overloads
 * always return a new List or NamedList, whatever the source's concrete type was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Wellano.Common;

namespace Wellano.Extractors.Common
{
    internal static class Extensions
    {
        /// <summary>
        /// string.Copy returns a new string instance with the same characters.
        /// </summary>
        public static string CopyDeep(this string str) => str == null ? null : string.Copy(str);

        /// <summary>
        /// The cast assumes ObjectCopyDeep returns a T; an override that returns another type
        /// throws InvalidCastException.
        /// </summary>
        public static T CopyDeep<T>(this T deepCopyable) where T : IDeepCopyable => (T) deepCopyable.ObjectCopyDeep();
        
        public static IList<T> CopyDeep<T>(this IList<T> list) where T : IDeepCopyable
        {
            if (list == null)
            {
                return null;
            }
            
            // The count is read once before the loop, and elements are copied in index order.
            int count = list.Count;

            List<T> copy = new List<T>(count);
            
            for (int i = 0; count > i; i++)
            {
                copy.Add(list[i].CopyDeep());
            }
            
            return copy;
        }
        
        public static NamedList<T> CopyDeep<T>(this NamedList<T> list) where T : IDeepCopyable, IHasName
        {
            if (list == null)
            {
                return null;
            }
            
            int count = list.Count;

            NamedList<T> copy = new NamedList<T>(count);
            
            for (int i = 0; count > i; i++)
            {
                copy.Add(list[i].CopyDeep());
            }
            
            return copy;
        }

        /// <summary>
        /// Items are copied in enumeration order into a List, so the result is a List even when the
        /// source is a set or another collection type.
        /// </summary>
        public static ICollection<T> CopyDeep<T>(this ICollection<T> collection) where T : IDeepCopyable
        {
            if (collection == null)
            {
                return null;
            }
            
            List<T> copy = new List<T>(collection.Count);
            
            foreach (T item in collection)
            {
                copy.Add(item.CopyDeep());
            }
            
            return copy;
        }
    }
}
