using System.ComponentModel.DataAnnotations;

namespace SYSARO.HzzoFinAgent
{
    static class MyAuxiliary
    {
        /// <summary>
        /// Validates each given object through its DataAnnotations and IValidatableObject, and names
        /// the member that holds it in each result, e.g. "FinClient.RequestRetryDelayInSec". A null
        /// member is left to the Required attribute of its holder.
        /// </summary>
        public static IEnumerable<ValidationResult> ValidateMembers( params (object? Value, string Name)[] members )
        {
            foreach ( var (value, name) in members )
            {
                if ( value is null )
                    continue;

                var results = new List<ValidationResult>();
                Validator.TryValidateObject( value, new ValidationContext( value ), results, validateAllProperties: true );
                foreach ( var result in results )
                {
                    var memberNames = result.MemberNames.Any() ? result.MemberNames.Select( m => name + "." + m ) : [name];
                    yield return new ValidationResult( result.ErrorMessage, memberNames.ToList() );
                }
            }
        }

        /// <summary>
        /// Throws a ValidationException that lists every failed member of the settings.
        /// </summary>
        public static void Validate( object settings )
        {
            var results = new List<ValidationResult>();
            if ( !Validator.TryValidateObject( settings, new ValidationContext( settings ), results, validateAllProperties: true ) )
                throw new ValidationException( string.Join( " ", results.Select( r => $"{string.Join( ", ", r.MemberNames )}: {r.ErrorMessage}" ) ) );
        }
    }
}
