/*
 * Holds the staircase railing choice and builds the extra model-prompt text for a stair request.
 * Prompt returns text only when the item list contains "Stairs". It validates the railing and the
 * room heights first, so bad input throws before any text is built. The rise sentence depends on
 * whether a wall height was entered, and the railing sentence is chosen from the three allowed
 * options.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace ElviTia;
// Staircase-only prompt and panel fragments; ordinary walls and other requests unchanged.
public sealed class StaircaseConfiguration
{
 public string Railing{get;set;}="No railing";
 /// <summary>
 /// Validate accepts only these exact, case-sensitive strings.
 /// </summary>
 public static readonly string[] Railings={"No railing","Glass railing","SS railing"};
 public void Validate(){if(!Railings.Contains(Railing))throw new System.IO.InvalidDataException("Choose a staircase railing option.");}
 public string Prompt(RoomSetup heights,IEnumerable<string> items)
 {
  // An empty string lets callers append the result without checking whether stairs were requested.
  if(!items.Contains("Stairs"))return "";
  Validate();heights.Validate();
  // Wall height must be the user's floor-to-floor rise; never add a slab thickness on top of it.
  string rise=heights.WallHeight is double h?"Use the already entered room total height (Wall height), "+h.ToString(System.Globalization.CultureInfo.InvariantCulture)+" "+heights.Units+", as the user's total floor-to-floor staircase rise. Do not ask for this height again or add slab thickness on top of it. If an explicit drawing section contradicts this total, explain the specific discrepancy before choosing a different height.":"Use the floor-to-floor rise stated in the drawing/section or current instructions; ask for it only if it is genuinely absent.";
  // The final branch covers "SS railing", since Validate has already rejected any other value. The
  // fragment starts and ends with a newline.
  return "\nSTAIRCASE — included in the requested model. "+rise+" Read the actual plan for straight, L-shaped, U-shaped or square/return flights, UP arrow, starting step, flight widths, visible tread count, turns and landings. Do not ask the user to repeat clearly readable drawing information. The UP arrow indicates increasing elevation; do not reverse flights. Match the stair footprint and keep landings at the corresponding accumulated rise. Distinguish tread lines from annotations, railings and landing edges; a break line or partial flight is not proof of a complete stair count. Reconcile the visible treads, risers, landings and total rise before building; ask only about an unreadable, missing or contradictory detail rather than inventing hidden steps. Model separate steps/treads and appropriate stair support, with flights joined to landings and the upper-floor level; preserve actual openings and do not add unrelated enclosing walls. Railing choice: "+Railing+". "+(Railing=="No railing"?"Do not add a new railing.":Railing=="Glass railing"?"Use separate glass infill panels with supporting posts/fixings and a handrail along the exposed flight/landing edges.":"Use stainless-steel posts, handrails and infill along the exposed flight/landing edges.")+" Keep the stair path clear; do not put railing across entry/exit or through walls. This is model geometry, not verified structural fabrication. On revisions, apply these settings only when stairs or railing are requested; preserve unrelated geometry.\n";
 }
}
