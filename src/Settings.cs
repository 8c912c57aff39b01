/*
 * Holds a shared default command send timeout, in milliseconds.
 */
using System;

namespace MWP_API
{
  class Settings
  {
    public const Int32 DefaultCommandSendTout_mS = 10000;
  }
}
