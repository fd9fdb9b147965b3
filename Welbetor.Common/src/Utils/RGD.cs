/*
 * Holds one process-wide render delegate. A lock guards both the getter and the setter, so a read
 * made on any thread sees a complete assignment.
 */
using System;
using System.Threading;
using RenderGet.Core;

namespace Welbetor.Utils;

public class RGD
{
   static private Func<RenderGetOptions, ResultJson> renderGet;

   static readonly Lock rgdLock = new();

   public static Func<RenderGetOptions, ResultJson> RenderGetDelegate
   {
      get
      {
         using (rgdLock.EnterScope())
         {
            return renderGet;
         }
      }
      set
      {
         using (rgdLock.EnterScope())
         {
            renderGet = value;
         }
      }
   }
}
