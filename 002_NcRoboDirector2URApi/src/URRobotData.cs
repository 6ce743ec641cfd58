/*
 * Wraps a named value as robot data and records the value's runtime type name, so a null value
 * throws; Clone makes a new wrapper around the same value object.
 */
using NcRoboDirector2.Core;
using System;

namespace NcRoboDirector2.URApi
{
    public class URRobotData : IRobotData, ICloneable
    {
        public string DataType { get; }
        public string DataName { get; }
        public object Data { get; }

        public URRobotData(string name, object data)
        {
            this.DataName = name;
            this.Data = data;
            this.DataType = data.GetType().ToString();
        }

        public object Clone()
        {
            return new URRobotData(DataName, Data);
        }
    }
}
