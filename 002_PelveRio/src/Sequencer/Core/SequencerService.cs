/*
 * Builds sequence values for one named parameter from a sorted list of element ids, and adds one
 * result for each id. The parameter is looked up on the element first and then on its type.
 * Missing elements, missing or read-only parameters and other storage types become skipped entries
 * with a reason. String parameters get prefix, padded number and suffix, and integer parameters
 * get the bare number. The counter moves on only when a value is produced, so skipped elements
 * leave no gap in the numbering.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.Sequencer.Models;

namespace PelveRio.Sequencer.Core
{
    public static class SequencerService
    {
        /// <summary>
        /// Gives the value at a position without looking at any element. For example, prefix "A",
        /// start 1, increment 2, index 3 and padding 3 give 1+3*2=7, so the result is "A007".
        /// </summary>
        public static string GenerateValue(
            string prefix, int startNumber, int increment, string suffix, int index, int padding = 0)
        {
            string num = BuildNumberString(startNumber + index * increment, padding);
            return prefix + num + suffix;
        }

        public static List<GeneratedValue> GenerateValuesForElements(
            List<ElementId> sortedIds,
            SequencerRequest request,
            Document doc)
        {
            var result = new List<GeneratedValue>();

            // A null doc does not return early here. Every element lookup then yields null, and
            // each id becomes a skipped "Element not found" entry.
            if (sortedIds == null || sortedIds.Count == 0 || request == null)
                return result;

            int seqIndex = 0;

            foreach (ElementId id in sortedIds)
            {
                Element el = doc?.GetElement(id);
                if (el == null)
                {
                    result.Add(new GeneratedValue { ElementId = id, Value = "", IsSkipped = true, SkipReason = "Element not found" });
                    continue;
                }

                // Element üzerinde önce ara, bulamazsa Type parametresine de bak
                Parameter param = ResolveParameter(el, request.ParamName, doc, out _);

                if (param == null)
                {
                    result.Add(new GeneratedValue { ElementId = id, Value = "", IsSkipped = true, SkipReason = $"Parameter '{request.ParamName}' not found" });
                    continue;
                }

                if (param.IsReadOnly)
                {
                    result.Add(new GeneratedValue { ElementId = id, Value = "", IsSkipped = true, SkipReason = "Parameter is read-only" });
                    continue;
                }

                // For example, start 10 and increment 5 with two values already produced give 20,
                // even if skipped elements came between them.
                int currentNumber = request.StartNumber + seqIndex * request.Increment;

                if (param.StorageType == StorageType.String)
                {
                    string value = BuildSimpleValue(request, currentNumber);
                    result.Add(new GeneratedValue { ElementId = id, StorageType = StorageType.String, Value = value, IsSkipped = false });
                    seqIndex++;
                }
                else if (param.StorageType == StorageType.Integer)
                {
                    // Parametrenin tipi Integer — pure number yaz (prefix/suffix uygulanmaz,
                    // Revit Integer Parameter saf değer tutar).
                    result.Add(new GeneratedValue
                    {
                        ElementId = id,
                        StorageType = StorageType.Integer,
                        NumericValue = currentNumber,
                        Value = currentNumber.ToString(),
                        IsSkipped = false,
                    });
                    seqIndex++;
                }
                else
                {
                    // seqIndex is not incremented here, so the next supported element takes this
                    // number.
                    result.Add(new GeneratedValue { ElementId = id, Value = "", IsSkipped = true, SkipReason = $"Unsupported storage type: {param.StorageType}" });
                }
            }

            return result;
        }

        /// <summary>
        /// Verilen parametre adını element üzerinde arar. Instance'larda bulunmazsa
        /// elementin Type'ında da arar.
        /// Bulunan Element tipi (instance veya type) <paramref name="owner"/>'a yazılır.
        /// </summary>
        public static Parameter ResolveParameter(Element el, string paramName, Document doc, out Element owner)
        {
            // owner is set to el first, so it holds the instance whenever no type parameter is
            // found, including when the method returns null.
            owner = el;
            if (el == null || string.IsNullOrEmpty(paramName)) return null;

            // 1) Instance parametreleri
            Parameter p = el.LookupParameter(paramName);
            if (p != null) return p;

            // 2) Tip parametreleri
            if (el != null)
            {
                // If the element has no type, its type id is invalid, GetElement returns null, and
                // the lookup ends here.
                Element type = doc?.GetElement(el.GetTypeId());
                if (type != null)
                {
                    p = type.LookupParameter(paramName);
                    // owner becomes the type, which tells the caller that the value would be
                    // written on the type and shared by all its instances.
                    if (p != null) { owner = type; return p; }
                }
            }

            return null;
        }

        private static string BuildSimpleValue(SequencerRequest request, int currentNumber)
        {
            string num = BuildNumberString(currentNumber, request.Padding);
            return request.Prefix + num + request.Suffix;
        }

        private static string BuildNumberString(int value, int padding)
        {
            if (padding <= 0)
                return value.ToString();

            // Pads the absolute value and puts the sign in front. For example, -7 with padding 3
            // gives "-007", where plain PadLeft would give "0-7".
            if (value < 0)
            {
                string absStr = Math.Abs(value).ToString().PadLeft(padding, '0');
                return "-" + absStr;
            }

            return value.ToString().PadLeft(padding, '0');
        }
    }
}
