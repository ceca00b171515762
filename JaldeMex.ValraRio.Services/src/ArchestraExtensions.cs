/*
 * Converts a browse node's Entity payload into a typed object, returning null when it is absent,
 * of another type, or fails to convert.
 */
using System;
using Newtonsoft.Json.Linq;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using Node = JaldeMex.ValraRio.Asb.Web.CommonV1.Node;

namespace JaldeMex.ValraRio.Services
{
  public static class ArchestraExtensions
  {
    public static TEntity GetEntity<TEntity>(this Node node)
      where TEntity : class
    {
      try
      {
        // A JObject means the entity arrived as untyped JSON and is deserialized into TEntity;
        // anything else goes through a plain reference cast.
        var jsonEntity = node.Entity as JObject;
        if (jsonEntity != null)
        {
          return jsonEntity.ToObject<TEntity>();
        }

        return node.Entity as TEntity;
      }
      catch (Exception)
      {
        return null;
      }
    }

    public static TEntity GetEntity<TEntity>(this JaldeMex.Asb.Web.BrowseV1.Node node)
    where TEntity : class
    {
      try
      {
        var jsonEntity = node.Entity as JObject;
        if (jsonEntity != null)
        {
          return jsonEntity.ToObject<TEntity>();
        }

        return node.Entity as TEntity;
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
