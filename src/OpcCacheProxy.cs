/*
 * Reads the shared tag cache in Domain.CacheDataModel.TagAliasXRef and turns it into lists or JSON
 * text for the web service. GetTagSets and GetTags return distinct set names and aliases in
 * first-seen order. ReadTagSet and ReadTags build a JObject of tag values plus a Success flag, and
 * they catch any exception into Success false with ErrorMessage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace OpcServerProxy
{
	public static class OpcCacheProxy
	{

		internal static List<string> GetTagSets()
		{
			List<string> rval = new List<string>();
			foreach (Domain.Tag cacheTag in Domain.CacheDataModel.TagAliasXRef.Values)
			{
				// Set holds comma-separated names, lowercased with no trimming: "Line1,Pumps"
				// gives "line1" and "pumps", but "a, b" gives "a" and " b". A null Set contributes
				// nothing.
				string[] sets = cacheTag.Set?.ToLower().Split(',') ?? new string[0];
				for (int i = 0; i < sets.Length; i++)
				{
					if (!rval.Contains(sets[i]))
						rval.Add(sets[i]);
				}

			}
			return rval;
		}

		internal static List<string> GetTags()
		{
			List<string> rval = new List<string>();
			foreach (Domain.Tag cacheTag in Domain.CacheDataModel.TagAliasXRef.Values)
			{
				string tag = cacheTag.Alias;
				if (!rval.Contains(tag))
					rval.Add(tag);
			}
			return rval;
		}

		internal static string ReadTagSet(string tagSetName, string includeServerAlias)
		{

			JObject returnValue = new JObject();
			DateTime unixEpoch = new DateTime(1970, 1, 1);
			string tagName;

			try
			{
			foreach (Domain.Tag cacheTag in Domain.CacheDataModel.TagAliasXRef.Values)
			{
				// Set membership ignores case: tagSetName "PUMPS" matches Set "Line1,Pumps". A
				// null tagSetName throws here and is reported as Success false.
				if ((cacheTag.Set ?? "").ToLower().Split(',').Contains(tagSetName.ToLower()))
				{
					//Send values
					if (string.IsNullOrWhiteSpace(includeServerAlias) || includeServerAlias.ToLower().StartsWith("n"))
					{
						// An empty value or one starting with "n" or "N" gives the bare alias; any
						// other value gives ServerAlias_Alias, e.g. "PLC1_Temp".
						tagName = cacheTag.Alias;
					}
					else {
						tagName = cacheTag.ServerAlias + "_" + cacheTag.Alias;
					}
					if (cacheTag.Value != null)
					{
						// A Value that is not an OpcItemValueResult throws here; properties
						// already added stay in the output next to Success false.
						OpcDataAccess.OpcItemValueResult val = (OpcDataAccess.OpcItemValueResult)cacheTag.Value;

						JProperty srvProp = new JProperty(tagName, val.Value);
						// JObject.Add throws on a duplicate name, so two matching tags with the
						// same resulting name end in Success false.
						returnValue.Add(srvProp);
						// Milliseconds since 1970-01-01 with no time zone conversion, e.g. a
						// timestamp of 1970-01-01 00:00:01 gives 1000.
						srvProp = new JProperty(tagName + "_ts", (val.Timestamp - unixEpoch).TotalMilliseconds);
						returnValue.Add(srvProp);
					}
					else
					{
						// A tag with no cached value becomes a JSON null and has no _ts property.
						returnValue.Add(tagName, null);
					}



				}
			}

				returnValue.Add("Success", true);
			}
			catch (Exception ex)
			{
				returnValue.Add("Success", false);
				returnValue.Add("ErrorMessage", ex.Message);
			}

			return returnValue.ToString();
		}

		internal static string ReadTags(List<string> tagList)
		{
			JObject returnValue = new JObject();
			string tagName;

			try
			{
			foreach (Domain.Tag cacheTag in Domain.CacheDataModel.TagAliasXRef.Values)
			{
				// Alias matching here is exact and case-sensitive, unlike set names in ReadTagSet.
				if (tagList.Contains(cacheTag.Alias))
				{
					//Send values
					tagName = cacheTag.Alias;

					if (cacheTag.Value != null)
					{
						OpcDataAccess.OpcItemValueResult val = (OpcDataAccess.OpcItemValueResult)cacheTag.Value;
						JProperty srvProp = new JProperty(tagName, val.Value);
						returnValue.Add(srvProp);
					}
					else
					{
						returnValue.Add(tagName, null);
					}



				}
			}

				returnValue.Add("Success", true);
			}
			catch (Exception ex)
			{
				returnValue.Add("Success", false);
				returnValue.Add("ErrorMessage", ex.Message);
			}

			return returnValue.ToString();
		}

	}
}
