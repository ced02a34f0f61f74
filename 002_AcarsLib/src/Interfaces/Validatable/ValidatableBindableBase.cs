/*
 * Adds DataAnnotations validation to a Prism bindable model. Each check runs the validator for one
 * property and replaces that property's stored messages. ErrorsChanged then tells bound views to
 * read GetErrors again. Checks run for all attributed properties through ValidateProperties, or
 * for one property when SetProperty changes it while IsValidationEnabled is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Prism.Mvvm;

namespace AcarsLib.Interfaces.Validatable
{
    /// <summary>
    /// BindableBase that checks the validation attributes ([CustomValidation] and the like) of its
    /// properties and reports the failures through INotifyDataErrorInfo. Until IsValidationEnabled
    /// is set, setting a property checks nothing.
    /// </summary>
    public abstract class ValidatableBindableBase : BindableBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// Holds only failing properties. An entry exists just while the last check of that
        /// property gave messages, so HasErrors is true if any property failed.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool IsValidationEnabled { get; set; }

        public bool HasErrors => _errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            // A null name and a property with no failures both give an empty sequence, never null.
            if (propertyName != null && _errors.TryGetValue(propertyName, out var errors))
            {
                return errors;
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// The failing properties by name, each with its error messages.
        /// </summary>
        public Dictionary<string, List<string>> GetAllErrors()
        {
            // Copies each message list, so callers cannot change the stored errors through the
            // result.
            return _errors.ToDictionary(e => e.Key, e => e.Value.ToList());
        }

        /// <summary>
        /// Checks every property that carries a validation attribute.
        /// </summary>
        public void ValidateProperties()
        {
            foreach (var property in GetType().GetProperties())
            {
                if (property.GetCustomAttributes<ValidationAttribute>().Any())
                {
                    ValidateProperty(property);
                }
            }
        }

        protected override bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            var changed = base.SetProperty(ref storage, value, propertyName);
            // Only a real change is checked. Setting the same value makes the base return false
            // and leaves the errors as they were.
            if (changed && IsValidationEnabled && propertyName != null)
            {
                var property = GetType().GetProperty(propertyName);
                // A name that matches no public property, or a property without validation
                // attributes, is skipped.
                if (property != null && property.GetCustomAttributes<ValidationAttribute>().Any())
                {
                    ValidateProperty(property);
                }
            }

            return changed;
        }

        private void ValidateProperty(PropertyInfo property)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = property.Name };
            // Runs only this property's own attributes; for example, a [Required] string set to
            // null adds one result.
            Validator.TryValidateProperty(property.GetValue(this), context, results);

            // Old messages are dropped before new ones are stored, so a property that now passes
            // loses its entry.
            var hadErrors = _errors.Remove(property.Name);
            if (results.Count > 0)
            {
                _errors[property.Name] = results.Select(r => r.ErrorMessage).ToList();
            }

            // Fires when errors appeared, cleared or changed; a property that passed before and
            // still passes raises nothing.
            if (hadErrors || results.Count > 0)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(property.Name));
            }
        }
    }
}
