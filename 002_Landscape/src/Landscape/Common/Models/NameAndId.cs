/*
 * Pairs a display name with an identifier of any type, can be serialized by Newtonsoft.Json, and
 * compares instances by both name and id.
 */
using System;

using Newtonsoft.Json;


namespace Landscape.Common.Models {
    public class NameAndId<TIDType>
    : INameAndID<TIDType>
    {
        public String Name {
            get; set;
        }

        public TIDType Id {
            get; set;
        }

        /// <summary>
        /// Lets Newtonsoft.Json create an empty instance and then fill Name and Id through their
        /// setters.
        /// </summary>
        [JsonConstructor]
        private NameAndId() {
        }

        public NameAndId( String name, TIDType id ) {
            Name = name;
            Id = id;
        }

        /// <summary>
        /// Two instances are equal only when their names match as strings and both ids are non-null
        /// and Equal; instances whose ids are null are never equal to anything.
        /// </summary>
        public override Boolean Equals( Object obj ) {
            if( obj == null ) {
                return false;
            }

            var other = obj as NameAndId<TIDType>;
            if( other == null ) {
                return false;
            }

            if( other.Name == Name ) {
                if( ( other.Id != null ) && ( Id != null ) ) {
                    return other.Id.Equals( Id );
                }
                else {
                    return false;
                }
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Hashes the id alone, so any two equal instances share a hash; a null id hashes to 0.
        /// </summary>
        public override Int32 GetHashCode() {
            return Id?.GetHashCode() ?? 0;
        }
    }
}
