/*
 * Validators with the (value, ValidationContext) shape used by data-annotation custom validation.
 * A flight number must parse as an integer, and an airport must exist in the container's airport
 * database. Fares must be non-negative integers; empty fares are allowed unless the remote config
 * requires them. Each method returns the first error it finds, or ValidationResult.Success.
 */
using Acars.AirportDatabase;
using Acars.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Prism.Ioc;

namespace Acars.Views.ViewModels.Validations
{
    public class PirepValidation
    {
        public static ValidationResult FlightNumber(object value, ValidationContext validationContext)
        {
            if (value == null)
                return new ValidationResult("A flight number must be entered");

            var fltNo = Convert.ToString(value);

            if (string.IsNullOrEmpty(fltNo))
                return new ValidationResult("A flight number must be entered");

            // Check if fltNo is a number
            if (!int.TryParse(fltNo, out var _))
                return new ValidationResult("Must be a number");

            return ValidationResult.Success;
        }

        public static ValidationResult ValidAirport(object value, ValidationContext validationContext)
        {
            if (value == null)
                return new ValidationResult("ICAO must be entered");

            // Trimmed before lookup, so " KJFK " is searched as "KJFK"; letter case is passed on
            // unchanged.
            var icao = Convert.ToString(value)?.Trim();

            if (string.IsNullOrEmpty(icao))
                return new ValidationResult("ICAO must be entered");

            // The database is resolved on each call, so validation uses whichever instance is
            // loaded at that moment.
            var airportDatabase = ContainerLocator.Container.Resolve<AirportDatabase.AirportDatabase>();

            if (airportDatabase == null 
                || airportDatabase.Airports == null
                || airportDatabase.Airports.Count == 0)
                return new ValidationResult("No airports or airport database loaded");

            if (airportDatabase.Airports.FindById(icao) == null)
                return new ValidationResult($"ICAO \"{icao}\" not found in scenery database");

            return ValidationResult.Success;
        }

        public static ValidationResult ValidateFares(object value, ValidationContext validationContext)
        {
            var appStateManager = ContainerLocator.Container.Resolve<AppStateManager>();

            if (appStateManager == null || appStateManager.Config == null)
                return new ValidationResult("Config not properly loaded");

            // The value is cast straight to Collection<Fare>. A null value throws
            // NullReferenceException in the foreach, and any other type throws
            // InvalidCastException.
            foreach (var fare in (Collection<Fare>)value)
            {
                // When entry is optional, empty fares are skipped. When it is required, the first
                // empty fare fails the whole list. So "" and "5" pass when optional but fail when
                // required.
                if (!appStateManager.Config.RequireFaresEntry)
                {
                    if (string.IsNullOrEmpty(fare.Value))
                        continue;
                }
                else
                {
                    if (string.IsNullOrEmpty(fare.Value))
                        return new ValidationResult("All fares must be entered");
                }

                // "-3" parses here and is rejected below, while "2.5" fails here.
                if (!int.TryParse(fare.Value, out var valResult))
                    return new ValidationResult("Must be a number");

                if (valResult < 0)
                    return new ValidationResult("Fare cannot be a negative number");
            }

            return ValidationResult.Success;
        }
    }
}
