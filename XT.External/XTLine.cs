/*
 * Turns lines into JSON text framed by separator bytes, and adds a line type that carries each
 * car's transponder ID and lap distance. XTProtocol uses the same separator to split incoming
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SPAA05.Shared.Protocol;
using System.Collections;
using XT.Shared;
using Newtonsoft.Json;

namespace XT.External
{
    public class XTLine : DataLine
    {
        public XTLine()
        {

        }

        /// <summary>
        /// The UTF-8 JSON of this object is wrapped with one separator at each end, so a 10-byte
        /// JSON body becomes 12 bytes.
        /// </summary>
        public override List<byte> Serialize(bool escape = true)
        {
            var contents = JsonConvert.SerializeObject(this);
            var data = new List<byte>{ XTProtocol.Separator };
            data.AddRange(Encoding.UTF8.GetBytes(contents).ToList());
            data.Add(XTProtocol.Separator);
            return data;
        }

        public override bool Parse(List<byte> data)
        {
            Console.WriteLine("XT Line parse method called");
            return false;
        }

        public static XTLine ParseLine(List<byte> toList)
        {
            Console.WriteLine("XT Line parseline method called");
            return new XTLine();
        }
    }

    public class CarsLapDistanceLine : XTLine
    {
        public CarsLapDistanceLine(IEnumerable<Car> cars)
        {
            // Select is deferred, so each car's values are read when the sequence is enumerated,
            // such as during serialization, not here.
            CarsLapDistances = cars.Select(x => new CarsLapDistance(x));
        }

        public IEnumerable<CarsLapDistance> CarsLapDistances { get; set; }
    }

    public class CarsLapDistance
    {
        /// <summary>
        /// These attributes set the JSON keys to "transponderId" and "lapdistance".
        /// </summary>
        [JsonProperty("transponderId")]
        public uint TransponderID { get; set; }
        [JsonProperty("lapdistance")]
        public int LapDistance { get; set; }

        public CarsLapDistance(Car car)
        {
            TransponderID = car.TransponderID;
            LapDistance = car.LapDistance;
        }
    }
}
