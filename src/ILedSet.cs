/*
 * Contract for driving numbered status lamps: flashing, lit for a duration, or off.
 */
using System;

namespace StatusDisplay
{
    public interface ILedSet
    {
        void SetToFlash(int ledNumber);
        void SetOn(int ledNumber, TimeSpan durationOn);
        void SetOff(int ledNumber);
    }
}
