/*
 * Base for the analytics records: each instance gets a new GUID event id. SetParameters fills
 * numbered Parameter properties from a string array and shortens each value to the varchar length
 * declared in that property's DataClassFieldInfo. Subclasses supply their Id and Name by reading
 * their own DataClassInfo attribute through GetProperty.
 */
using IXVEVO.Analytics.DataClass;
using IXVEVO.VELLANEX.Analytics.Attributes;
using IXVEVO.VELLANEX.Logger;
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace IXVEVO.VELLANEX.Analytics.DataClasses
{
    public abstract class SureRunBaseDataClass : BaseDataClass
    {
        [DataClassFieldInfo("1", Type = "varchar(64)", Name = "eventid", Nullable = false)]
        public string EventId { get; }

        public SureRunBaseDataClass()
        {
            EventId = Guid.NewGuid().ToString();
        }

        public abstract string GetDataClassName();

        public abstract string GetDataClassId();

        /// <summary>
        /// Fills Parameter1, Parameter2 and so on in order and stops at the first index with no
        /// such property, so extra strings are ignored; any exception is logged and ends the loop,
        /// leaving later parameters unset.
        /// </summary>
        public void SetParameters(params string[] parameters)
        {
            try
            {
                for (var i = 0; i < parameters.Length; i++)
                {
                    var propertyInfo = this.GetType().GetProperty("Parameter" + (i + 1));
                    if (propertyInfo == null)
                        break;

                    var maxSize = GetMemberMaxSize(propertyInfo);
                    SetParameter(propertyInfo, parameters[i], maxSize);
                }
            }
            catch (Exception e)
            {
                HpLogger.Log.Exception(e, @"HPSureRun Exception");
            }
        }

        private void SetParameter(PropertyInfo propertyInfo, string value, int maxSize)
        {
            // Keeps the first 10 and the last characters around "...": for varchar(64), a
            // 100-character value becomes 10 + 3 + 51 = 64 characters.
            if (value.Length > maxSize)
            {
                int begin = 10;
                string separator = @"...";
                int end = maxSize - begin - separator.Length;
                var subStr = value.Substring(0, begin) + separator + value.Substring(value.Length - end);
                propertyInfo.SetValue(this, subStr);
                return;
            }
            propertyInfo.SetValue(this, value);
        }

        private int GetMemberMaxSize(PropertyInfo propertyInfo)
        {
            // Throws when the property has no attributes at all; the exception ends up in the
            // catch of SetParameters.
            if (!propertyInfo.CustomAttributes.Any())
                throw new NotImplementedException(@"No custom attribute found.");

            var type = propertyInfo.GetCustomAttribute<DataClassFieldInfo>().Type;

            if (!DataClassFieldInfoTypeMatcher.IsVarchar(type))
                throw new NotSupportedException(@"Only supports varchar for now.");

            return GetVarcharMaxSize(type);
        }

        private int GetVarcharMaxSize(string type)
        {
            // Takes the first run of digits in the type text, e.g. 64 from varchar(64).
            Regex rgx = new Regex(@"[0-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var match = rgx.Match(type);

            if (match.Groups.Count == 0)
            {
                throw new NotSupportedException();
            }

            return Int32.Parse(match.Groups[0].Value);
        }

        /// <summary>
        /// Reads the named property, such as "Id" or "Name", of the DataClassInfo attribute on the
        /// given type by reflection.
        /// </summary>
        protected string GetProperty(Type type, string property)
        {
            var info = type.GetCustomAttributes(typeof(DataClassInfo), true)?.FirstOrDefault() as DataClassInfo;
            var propertyInfo = info.GetType().GetProperty(property);
            return (string)propertyInfo.GetValue(info);
        }
    }
}
