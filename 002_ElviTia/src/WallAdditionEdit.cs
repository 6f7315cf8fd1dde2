/*
 * Accepts a scene edit only when each existing object still encodes identically and at least one
 * object with a new Id was added.
 */
using System.IO;using System.Linq;using static ElviTia.Json;
namespace ElviTia; public static class WallAdditionEdit{
/// <summary>
/// Duplicate old Ids in the edited scene make SingleOrDefault throw.
/// </summary>
public static void Validate(Scene before,Scene after){foreach(var old in before.Objects){var n=after.Objects.SingleOrDefault(o=>o.Id==old.Id);if(Encode(old)!=Encode(n))throw new IOException("Wall additions must preserve all existing walls and objects. No model was applied.");}if(!after.Objects.Any(o=>before.Objects.All(old=>old.Id!=o.Id))) throw new IOException("No new paneling or wall accessories were created.");}}
