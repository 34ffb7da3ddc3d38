/*
 * Finds the type behind an object, seeing through database proxies.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace LorriNo.Core.DataAccess
{
	public class DataAccessHelper
	{
		public static Type GetDataObjectType(Object dataObject)
		{
			IDbProxy proxy = dataObject as IDbProxy;

			// Objects that aren't proxies give their own runtime type; a null argument throws
			// here.
			if (proxy == null)
				return dataObject.GetType();

			return proxy.ObjectType;
		}
	}
}
