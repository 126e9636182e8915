// Stand-in for a Dynamics CRM organization, which can't be had here: FetchXML over the records in
// memory, as much of it as the utility's queries use.
namespace CrmServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;

    public static class FetchXml
    {
        public static EntityCollection Run(string fetchXml, List<Entity> records, ISet<string> entities)
        {
            var fetch = XElement.Parse(fetchXml);
            var main = fetch.Element("entity");
            var name = (string)main.Attribute("name");
            if (!entities.Contains(name))
                throw new InvalidOperationException("The entity with a name = '" + name + "' was not found in the MetadataCache.");

            // A row holds the main record under its entity name and each linked record under its alias (null where an outer link found none).
            var rows = records.Where(r => r.LogicalName == name).Select(r => new Dictionary<string, Entity> { [name] = r }).ToList();
            // Only link-entity elements directly under the entity are joined here, and their own
            // filter, order and attribute children are ignored. Dynamics also joins nested
            // link-entity elements and applies those children.
            foreach (var link in main.Elements("link-entity"))
            {
                var linked = (string)link.Attribute("name");
                var alias = (string)link.Attribute("alias") ?? linked;
                rows = rows.SelectMany(row =>
                {
                    var to = Get(row[name], (string)link.Attribute("to"));
                    var matches = records.Where(r => r.LogicalName == linked && Same(Get(r, (string)link.Attribute("from")), to)).ToList();
                    if (matches.Count == 0 && (string)link.Attribute("link-type") == "outer") matches.Add(null);
                    return matches.Select(m => new Dictionary<string, Entity>(row) { [alias] = m });
                }).ToList();
            }
            var filter = main.Element("filter");
            var found = rows.Where(row => filter == null || Test(filter, row, name)).Select(row => row[name]).ToList();

            // Ordered by the order elements, then by id, so that a paging cookie marks a place in the order.
            Comparison<Entity> order = (a, b) =>
            {
                foreach (var o in main.Elements("order"))
                {
                    var attribute = (string)o.Attribute("attribute");
                    var c = Order(Get(a, attribute), Get(b, attribute)) * ((string)o.Attribute("descending") == "true" ? -1 : 1);
                    if (c != 0) return c;
                }
                return a.Id.CompareTo(b.Id);
            };
            found.Sort(order);

            var count = (int?)fetch.Attribute("count") ?? 5000;
            var page = (int?)fetch.Attribute("page") ?? 1;
            var cookie = (string)fetch.Attribute("paging-cookie");
            IEnumerable<Entity> rest;
            if (string.IsNullOrEmpty(cookie))
            {
                rest = found.Skip((page - 1) * count);
            }
            else
            {
                var last = Guid.Parse((string)XElement.Parse(cookie).Elements().First().Attribute("last"));
                var lastRecord = records.First(r => r.LogicalName == name && r.Id == last);
                rest = found.Where(r => order(r, lastRecord) > 0);
            }
            var pageRecords = rest.Take(count).ToList();

            var result = new EntityCollection(pageRecords.Select(r => Columns(r, main)).ToList()) { EntityName = name, MoreRecords = rest.Count() > count };
            if (pageRecords.Count > 0)
                result.PagingCookie = "<cookie page=\"" + page + "\"><" + Key(name) + " last=\"" + pageRecords.Last().Id.ToString("B") + "\" /></cookie>";
            return result;
        }

        private static string Key(string entityName)
        {
            return entityName == "email" ? "activityid" : entityName + "id";
        }

        private static object Get(Entity record, string attribute)
        {
            if (record.Attributes.TryGetValue(attribute, out var value)) return value;
            return attribute == Key(record.LogicalName) ? (object)record.Id : null;
        }

        private static Entity Columns(Entity record, XElement entity)
        {
            var result = new Entity(record.LogicalName, record.Id);
            // Columns come only from the attribute elements of the main entity. So all-attributes
            // gives just the id here, and linked attributes are dropped, where Dynamics returns
            // every column and the linked ones as aliased values.
            foreach (var attribute in entity.Elements("attribute").Select(a => (string)a.Attribute("name")))
            {
                var value = Get(record, attribute);
                if (value != null) result[attribute] = value;
            }
            return result;
        }

        private static bool Test(XElement filter, Dictionary<string, Entity> row, string name)
        {
            var parts = filter.Elements().Select(x => x.Name == "filter" ? Test(x, row, name)
                : Condition(x, row.GetValueOrDefault((string)x.Attribute("entityname") ?? name)));
            return (string)filter.Attribute("type") == "or" ? parts.Any(p => p) : parts.All(p => p);
        }

        private static bool Condition(XElement condition, Entity record)
        {
            var value = record == null ? null : Get(record, (string)condition.Attribute("attribute"));
            var text = (string)condition.Attribute("value");
            // Only these operators are served; any other, such as like, throws here, though
            // Dynamics serves it.
            switch ((string)condition.Attribute("operator"))
            {
                case "null": return value == null;
                case "not-null": return value != null;
                case "eq": return value != null && Compare(value, text) == 0;
                case "ne": return value != null && Compare(value, text) != 0;
                case "gt": return value != null && Compare(value, text) > 0;
                case "ge": return value != null && Compare(value, text) >= 0;
                case "lt": return value != null && Compare(value, text) < 0;
                case "le": return value != null && Compare(value, text) <= 0;
                case "in": return value != null && condition.Elements("value").Any(v => Compare(value, v.Value.Trim()) == 0);
                default: throw new NotSupportedException("The condition operator '" + condition.Attribute("operator") + "' is not served by this organization.");
            }
        }

        /// <summary>Compares a record's value with a FetchXML value: EntityReference by Id, OptionSetValue by Value, ids as Guids.</summary>
        private static int Compare(object value, string text)
        {
            switch (value)
            {
                case int number: return number.CompareTo(int.Parse(text));
                case OptionSetValue option: return option.Value.CompareTo(int.Parse(text));
                case EntityReference reference: return reference.Id.CompareTo(Guid.Parse(text));
                case Guid id: return id.CompareTo(Guid.Parse(text));
                default: return string.Compare(value.ToString(), text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string Text(object value)
        {
            return value is EntityReference reference ? reference.Id.ToString() : value is OptionSetValue option ? option.Value.ToString() : value.ToString();
        }

        private static bool Same(object a, object b)
        {
            return a != null && b != null && Compare(a, Text(b)) == 0;
        }

        private static int Order(object a, object b)
        {
            return a == null || b == null ? (b == null).CompareTo(a == null) : Compare(a, Text(b));
        }
    }
}
