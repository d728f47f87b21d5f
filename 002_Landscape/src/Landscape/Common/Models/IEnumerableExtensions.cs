/*
 * Picks an element from a sequence by a preferred rule, falling back to a second rule.
 */
using System;
using System.Collections.Generic;

namespace Landscape.Common.Models {
    public static class IEnumerableExtensions {
        /// <summary>
        /// Returns the first element matching firstCondition and stops there. Failing that, it
        /// returns the earliest element matching secondCondition, or null if none does. Once a
        /// fallback is held, secondCondition is no longer called. Example: for [a, b], where only a
        /// passes the second rule and b passes the first, b is returned.
        /// </summary>
        public static TSource FirstThenSecondOrDefault<TSource>( this IEnumerable<TSource> source, Predicate<TSource> firstCondition, Predicate<TSource> secondCondition ) where TSource : class {
            if( source == null )
                throw new ArgumentNullException( nameof( source ) );
            if( firstCondition == null )
                throw new ArgumentNullException( nameof( firstCondition ) );
            if( secondCondition == null )
                throw new ArgumentNullException( nameof( secondCondition ) );

            TSource secondMatch = null;
            foreach( TSource element in source ) {
                if( firstCondition( element ) ) {
                    return element;
                }
                else if( secondMatch == null && secondCondition( element ) ) {
                    secondMatch = element;
                }
            }

            return secondMatch;
        }
    }
}
