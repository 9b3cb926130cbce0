/*
 * Keeps one shared registry of named FluentScheduler schedules so that a schedule can be replaced,
 * looked up or stopped by its name. SetSchedule first stops and drops any schedule already stored
 * under that name, then adds the new one, switches it to UTC and starts it. As a result, a name
 * maps to at most one started schedule. Methods that change the registry lock the dictionary
 * itself.
 */
using FluentScheduler;
using System.Collections.Generic;

namespace RENLAREL.Services.Schedulers
{
    public static class FluentSchedulerHelper
    {
        private static readonly Dictionary<string, Schedule> allSchedules = [];

        /// <summary>
        /// Returns the registry dictionary itself, not a copy.
        /// </summary>
        public static Dictionary<string, Schedule> GetAllSchedules() => allSchedules;

        public static void SetSchedule(string scheduleName, Schedule schedule)
        {
            // jobs are set from timer threads and from every host of the process at once
            lock (allSchedules)
            {
                // A lock can be re-entered by the same thread, so this nested call works. Removing
                // first keeps Add from throwing when the name already exists.
                RemoveJobFromScheduler(scheduleName);
                // The schedule's times are then evaluated in UTC rather than local time.
                schedule.UseUtc();
                allSchedules.Add(scheduleName, schedule);
                allSchedules[scheduleName].Start();
            }
        }

        public static void RemoveJobFromScheduler(string scheduleName)
        {
            lock (allSchedules)
            {
                if (allSchedules.ContainsKey(scheduleName))
                {
                    allSchedules[scheduleName].Stop();
                    allSchedules.Remove(scheduleName);
                }
            }
        }

        public static Schedule GetSchedule(string scheduleName)
        {
            // When the name is absent, TryGetValue leaves the value at its default, so this
            // returns null.
            allSchedules.TryGetValue(scheduleName, out Schedule schedule);
            return schedule;
        }

        public static void RemoveAllSchedules()
        {
            lock (allSchedules)
            {
                foreach (var schedule in allSchedules.Values)
                {
                    schedule.Stop();
                }
                allSchedules.Clear();
            }
        }
    }
}
