/*
 * Contract returning the chain of fallback fields for a given Sitecore field.
 */
using System.Collections.Generic;
using Sitecore.Data.Fields;

namespace Ixrovik;

public interface IFallbackProvider
{
	List<Field> GetFallbackFieldChain(Field field);
}
