/*
 * Holds the agent's configuration (service addresses, client certificate and retry options, and
 * limits on query interval and spec age), checked through data-annotation attributes plus
 * IValidatableObject.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace SYSARO.HzzoFinAgent
{
    sealed class FinAgentSettings : IValidatableObject
    {
        [Required( AllowEmptyStrings = false )]
        public required FinServiceSettings  FinService  { init; get; }
        [Required( AllowEmptyStrings = false )]
        public required FinClientSettings   FinClient   { init; get; }

        /// <summary>
        /// Range allows 1 through 31 days, so a value of 32 fails validation even though a ushort
        /// can hold it.
        /// </summary>
        [Required]
        [Range( 1, 31 )]
        public required ushort MaxQueryIntervalInDays   { init; get; }
        /// <summary>
        /// Zero months is rejected; the upper bound is just the ushort maximum.
        /// </summary>
        [Required]
        [Range( 1, ushort.MaxValue )]
        public required ushort MaxSpecAgeInMonths       { init; get; }


        public sealed class FinServiceSettings : IValidatableObject
        {
            [Required( AllowEmptyStrings = false )]
            public required string  ProdAddress    { init; get; } = "";
            /// <summary>
            /// Optional, with no Required attribute, unlike ProdAddress.
            /// </summary>
            public string?          TestAddress     { init; get; }


            /// <summary>
            /// Yields nothing, so only the attributes on these properties constrain them.
            /// </summary>
            public IEnumerable<ValidationResult> Validate( ValidationContext validationContext )
            {
                yield break;
            }
        }


        public sealed class FinClientSettings : IValidatableObject
        {
            public string?  CertThumbprint  { init; get; }

            /// <summary>
            /// Zero is within range; 31 or more fails.
            /// </summary>
            [Required]
            [Range( 0, 30 )]
            public required int RequestRetryDelayInSec { init; get; }


            public IEnumerable<ValidationResult> Validate( ValidationContext validationContext )
            {
                yield break;
            }
        }


        /// <summary>
        /// Each nested settings object is passed with its property name to
        /// MyAuxiliary.ValidateMembers, and that call's results are returned as this object's own.
        /// </summary>
        public IEnumerable<ValidationResult> Validate( ValidationContext validationContext )
        {
            return MyAuxiliary.ValidateMembers(
                (FinService, nameof(FinService)),
                (FinClient, nameof(FinClient))
            );
        }
    }
}
