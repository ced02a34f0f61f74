/*
 * Static validators with the (object, ValidationContext) signature that DataAnnotations custom
 * validation expects. They check PIREP form fields: the flight number must be an integer, the ICAO
 * code must exist in the airport database, and every fare must be a whole, non-negative count.
 * They return a ValidationResult with a message for the first problem, or Success.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Acars.AirportDatabase;
using Acars.Models;
using CommonServiceLocator;

namespace Acars.ViewModels.Validations
{
    public class PirepValidation
    {
        public static ValidationResult FlightNumber(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return new ValidationResult("A flight number must be entered");
            }

            // A non-string value throws here; only null was handled above.
            var flightNumber = (string) value;

            // Check if empty string
            if (string.IsNullOrEmpty(flightNumber))
            {
                return new ValidationResult("A flight number must be entered");
            }

            // Verify it's an actual number
            if (!int.TryParse(flightNumber, out _))
            {
                return new ValidationResult("Must be a number");
            }

            return ValidationResult.Success;
        }

        public static ValidationResult ValidAirport(object value, ValidationContext validationContext)
        {
            if (value == null)
            {
                return new ValidationResult("ICAO must be entered");
            }

            var icao = (string) value;
            if (string.IsNullOrEmpty(icao))
            {
                return new ValidationResult("ICAO must be entered");
            }

            // The code is trimmed before the lookup and before it is placed in the error message,
            // so " EGLL " is looked up as "EGLL".
            icao = icao.Trim();

            // Resolves the shared AirportDatabase on each call, so the check uses whatever scenery
            // database is loaded at the moment.
            var airport = ServiceLocator.Current.GetInstance<AirportDatabase.AirportDatabase>().Airports.FindById(icao);

            if (airport != null)
            {
                return ValidationResult.Success;
            }

            return new ValidationResult("ICAO \"" + icao + "\" not found in scenery database");
        }

        public static ValidationResult ValidateFares(object value, ValidationContext validationContext)
        {
            var state = ServiceLocator.Current.GetInstance<AppStateManager>();
            var fares = (Collection<Fare>) value;
            // Fares are checked in order and the first bad one decides the message. An empty
            // collection passes.
            foreach (var fare in fares)
            {
                // Check if fare is an actual number
                if (!int.TryParse(fare.Value, out var fareCount))
                {
                    return new ValidationResult("Must be a number");
                }

                if (fareCount < 0)
                {
                    return new ValidationResult("Fare cannot be a negative number");
                }

                // With RequireFaresEntry on, a count of 0 fails; with it off, fares of 0, 5 and 12
                // all pass.
                if (state.Config.RequireFaresEntry && fareCount == 0)
                {
                    return new ValidationResult("Fares must be entered");
                }
            }

            return ValidationResult.Success;
        }
    }
}
