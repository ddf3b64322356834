/*
 * Keeps each timer as the Time.time at which it ends, so Set stamps an end time and the other
 * methods compare it with the current time.
 */
using UnityEngine;

public static class CYTimer
{
    public static void Set(ref float timer, float value) {
        timer = Time.time + value;
    }

    public static void Reset(ref float timer) {
        // Zero is never later than Time.time, so a reset timer reads as Done and not Running.
        timer = 0;
    }

    public static bool Running(float timer) {
        return (timer > Time.time);
    }
 
    public static bool Done(float timer) {
        return (timer <= Time.time);
    }

    public static float Remaining(float timer) {
        return Mathf.Max(0, timer - Time.time);
    }
}
