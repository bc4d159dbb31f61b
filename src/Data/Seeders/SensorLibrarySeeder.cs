/*
 * Seeds the built-in sensor catalogue: one sensor type per supported device, each with a category,
 * a default poll interval in seconds, required library names, a JSON schema for its configurable
 * pins, and a list of data channels. Seed hands each entry to AddOrUpdateSensor, which matches it
 * by name against the database and either inserts it or overwrites its metadata. Channels are
 * merged by key, not replaced. Nothing is written until the single SaveChanges call at the end.
 * Because of this, the seeder can run on every startup without creating duplicates, and channels
 * users added survive.
 */
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Data.Seeders;

/// <summary>
/// Stateless; every call works only through the AppDbContext passed in.
/// </summary>
public static class SensorLibrarySeeder
{
    /// <summary>
    /// Each AddOrUpdateSensor call only stages changes in the context. The lookup there queries the
    /// database, so an entry staged earlier in this run is not seen by later calls. Every name in
    /// this list must therefore be unique, or the second entry with a name would be inserted as a
    /// separate row. Argument order for every call is category, name, description, poll seconds,
    /// libraries, pin schema, channels.
    /// </summary>
    public static void Seed(AppDbContext db)
    {
        // --- Environment: Temperature + Humidity ---

        AddOrUpdateSensor(db, "Environment", "DHT22 / AM2302", "Temperature and humidity sensor.", 60,
            new[] { "DHT sensor library", "Adafruit Unified Sensor" },
            "{\"dataPin\":{\"label\":\"Data Pin\",\"default\":4,\"description\":\"GPIO pin connected to the DHT22 data line\"}}",
            new[] {
                Channel("temperature", "Temperature", "Number", "°C", 1, true, 1),
                Channel("humidity", "Humidity", "Number", "%", 1, true, 2)
            });

        // Same libraries and channels as the DHT22 entry; only the name and texts differ. It still
        // needs its own call because rows are keyed by name alone.
        AddOrUpdateSensor(db, "Environment", "DHT11", "Basic temperature and humidity sensor.", 60,
            new[] { "DHT sensor library", "Adafruit Unified Sensor" },
            "{\"dataPin\":{\"label\":\"Data Pin\",\"default\":4,\"description\":\"GPIO pin connected to the DHT11 data line\"}}",
            new[] {
                Channel("temperature", "Temperature", "Number", "°C", 1, true, 1),
                Channel("humidity", "Humidity", "Number", "%", 1, true, 2)
            });

        // Pin schema entries map a key to label, default and description. This one also adds an
        // options array for the I2C address, with "0x76" as the default string. altitude_estimate
        // is the only channel here with isTriggerable false.
        AddOrUpdateSensor(db, "Environment", "BME280", "Temperature, humidity and atmospheric pressure sensor.", 60,
            new[] { "Adafruit BME280 Library", "Adafruit Unified Sensor" },
            "{\"sdaPin\":{\"label\":\"SDA Pin\",\"default\":21,\"description\":\"I2C data pin\"},\"sclPin\":{\"label\":\"SCL Pin\",\"default\":22,\"description\":\"I2C clock pin\"},\"i2cAddress\":{\"label\":\"I2C Address\",\"default\":\"0x76\",\"options\":[\"0x76\",\"0x77\"],\"description\":\"I2C address — check SDO pin: SDO LOW = 0x76, SDO HIGH = 0x77\"}}",
            new[] {
                Channel("temperature", "Temperature", "Number", "°C", 1, true, 1),
                Channel("humidity", "Humidity", "Number", "%", 1, true, 2),
                Channel("pressure", "Atmospheric Pressure", "Number", "hPa", 2, true, 3),
                Channel("altitude_estimate", "Altitude Estimate", "Number", "m", 1, false, 4)
            });

        // Same I2C schema as BME280 but without the humidity channel. Sort orders are renumbered 1
        // to 3 so there is no gap.
        AddOrUpdateSensor(db, "Environment", "BMP280", "Temperature and atmospheric pressure sensor.", 60,
            new[] { "Adafruit BMP280 Library", "Adafruit Unified Sensor" },
            "{\"sdaPin\":{\"label\":\"SDA Pin\",\"default\":21,\"description\":\"I2C data pin\"},\"sclPin\":{\"label\":\"SCL Pin\",\"default\":22,\"description\":\"I2C clock pin\"},\"i2cAddress\":{\"label\":\"I2C Address\",\"default\":\"0x76\",\"options\":[\"0x76\",\"0x77\"],\"description\":\"I2C address — SDO LOW = 0x76, SDO HIGH = 0x77\"}}",
            new[] {
                Channel("temperature", "Temperature", "Number", "°C", 1, true, 1),
                Channel("pressure", "Atmospheric Pressure", "Number", "hPa", 2, true, 2),
                Channel("altitude_estimate", "Altitude Estimate", "Number", "m", 1, false, 3)
            });

        // Single-channel entry; its pull-up requirement is stated only inside the schema
        // description text.
        AddOrUpdateSensor(db, "Environment", "DS18B20 Waterproof Temperature Sensor", "OneWire temperature sensor, commonly used for water or outdoor temperature.", 60,
            new[] { "DallasTemperature", "OneWire" },
            "{\"dataPin\":{\"label\":\"Data Pin (OneWire)\",\"default\":4,\"description\":\"GPIO pin connected to DS18B20 data line. Add a 4.7kΩ pull-up resistor between data and 3.3V.\"}}",
            new[] {
                Channel("temperature", "Temperature", "Number", "°C", 1, true, 1)
            });

        // --- Distance / Level ---

        AddOrUpdateSensor(db, "Distance / Level", "HC-SR04 Ultrasonic", "Ultrasonic distance sensor.", 30,
            Array.Empty<string>(),
            "{\"trigPin\":{\"label\":\"Trigger Pin\",\"default\":18,\"description\":\"GPIO pin connected to TRIG\"},\"echoPin\":{\"label\":\"Echo Pin\",\"default\":5,\"description\":\"GPIO pin connected to ECHO. Use a voltage divider or level shifter on 5V boards.\"}}",
            new[] {
                Channel("distance_cm", "Distance", "Number", "cm", 1, true, 1)
            });

        // An empty library array is serialized by AddOrUpdateSensor to the JSON text "[]", not to
        // null.
        AddOrUpdateSensor(db, "Distance / Level", "JSN-SR04T Waterproof Ultrasonic", "Waterproof ultrasonic distance sensor, useful for outdoor distance or tank level monitoring.", 30,
            Array.Empty<string>(),
            "{\"trigPin\":{\"label\":\"Trigger Pin\",\"default\":18,\"description\":\"GPIO pin connected to TRIG\"},\"echoPin\":{\"label\":\"Echo Pin\",\"default\":5,\"description\":\"GPIO pin connected to ECHO\"}}",
            new[] {
                Channel("distance_cm", "Distance", "Number", "cm", 1, true, 1)
            });

        // --- Motion / Security ---

        AddOrUpdateSensor(db, "Motion / Security", "PIR Motion Sensor", "Passive infrared motion detection sensor.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to PIR OUT/signal pin\"}}",
            new[] {
                Channel("motion_detected", "Motion Detected", "Boolean", "", null, true, 1)
            });

        // Boolean channels pass null for decimal places. The pull-up mode is given only as
        // guidance in the description.
        AddOrUpdateSensor(db, "Motion / Security", "Reed Switch / Door Sensor", "Magnetic contact sensor for doors, windows, gates or lids.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to reed switch. Use INPUT_PULLUP mode.\"}}",
            new[] {
                Channel("open_closed", "Open / Closed", "Boolean", "", null, true, 1)
            });

        // The analogPin default of -1 means "disabled", according to its own description.
        // raw_value has 0 decimals and cannot be triggered on.
        AddOrUpdateSensor(db, "Motion / Security", "SW-420 Vibration Sensor", "Vibration or shock detection sensor.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Digital Signal Pin\",\"default\":27,\"description\":\"GPIO pin for digital vibration output\"},\"analogPin\":{\"label\":\"Analog Pin (optional)\",\"default\":-1,\"description\":\"ADC pin for analog vibration level. -1 to disable.\"}}",
            new[] {
                Channel("vibration_detected", "Vibration Detected", "Boolean", "", null, true, 1),
                Channel("vibration_intensity", "Vibration Intensity", "Number", "%", 1, true, 2),
                Channel("raw_value", "Raw Sensor Value", "Number", "", 0, false, 3)
            });

        // --- Motion / Orientation ---

        AddOrUpdateSensor(db, "Motion / Orientation", "MPU6050 Accelerometer / Gyro", "Acceleration, gyroscope and tilt/orientation sensor.", 10,
            new[] { "Adafruit MPU6050", "Adafruit Unified Sensor", "Adafruit BusIO" },
            "{\"sdaPin\":{\"label\":\"SDA Pin\",\"default\":21,\"description\":\"I2C data pin\"},\"sclPin\":{\"label\":\"SCL Pin\",\"default\":22,\"description\":\"I2C clock pin\"}}",
            new[] {
                Channel("accel_x", "Acceleration X", "Number", "g", 3, true, 1),
                Channel("accel_y", "Acceleration Y", "Number", "g", 3, true, 2),
                Channel("accel_z", "Acceleration Z", "Number", "g", 3, true, 3),
                Channel("gyro_x", "Gyro X", "Number", "°/s", 2, true, 4),
                Channel("gyro_y", "Gyro Y", "Number", "°/s", 2, true, 5),
                Channel("gyro_z", "Gyro Z", "Number", "°/s", 2, true, 6),
                Channel("tilt_angle", "Tilt / Angle Estimate", "Number", "°", 1, true, 7)
            });

        // --- Light ---

        AddOrUpdateSensor(db, "Light", "LDR Light Sensor", "Analog light-dependent resistor sensor.", 30,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC-capable GPIO pin connected to LDR voltage divider\"}}",
            new[] {
                Channel("raw_light", "Raw Light Level", "Number", "", 0, true, 1),
                Channel("light_percent", "Light Level", "Number", "%", 1, true, 2)
            });

        // Uses the same SDA 21 / SCL 22 I2C defaults as the other I2C entries in this list.
        AddOrUpdateSensor(db, "Light", "BH1750 Light Sensor", "Digital lux light sensor.", 30,
            new[] { "BH1750" },
            "{\"sdaPin\":{\"label\":\"SDA Pin\",\"default\":21,\"description\":\"I2C data pin\"},\"sclPin\":{\"label\":\"SCL Pin\",\"default\":22,\"description\":\"I2C clock pin\"}}",
            new[] {
                Channel("lux", "Light Level", "Number", "lux", 1, true, 1)
            });

        // Combines raw, percentage and boolean channels. The boolean dry_wet_state takes null
        // decimal places.
        AddOrUpdateSensor(db, "Garden / Soil", "Capacitive Soil Moisture Sensor", "Analog soil moisture sensor for garden and irrigation use.", 60,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC-capable GPIO pin connected to sensor AOUT\"}}",
            new[] {
                Channel("raw_moisture", "Raw Moisture", "Number", "", 0, true, 1),
                Channel("moisture_percent", "Moisture Level", "Number", "%", 1, true, 2),
                Channel("dry_wet_state", "Dry / Wet State", "Boolean", "", null, true, 3)
            });

        // Same three channel keys and settings as the capacitive sensor. Its schema adds an
        // optional digital pin whose description uses -1 to disable it.
        AddOrUpdateSensor(db, "Garden / Soil", "LM393 Resistive Soil Moisture Sensor", "Resistive soil moisture sensor with LM393 comparator board. More prone to corrosion over time than the capacitive type but wired and read identically.", 60,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC-capable GPIO pin connected to sensor AOUT\"},\"dataPin\":{\"label\":\"Digital Pin\",\"default\":27,\"description\":\"GPIO pin for the LM393 comparator's digital threshold output (optional). -1 to disable.\"}}",
            new[] {
                Channel("raw_moisture", "Raw Moisture", "Number", "", 0, true, 1),
                Channel("moisture_percent", "Moisture Level", "Number", "%", 1, true, 2),
                Channel("dry_wet_state", "Dry / Wet State", "Boolean", "", null, true, 3)
            });

        // --- Water ---

        AddOrUpdateSensor(db, "Water", "Rain Sensor", "Rain or wetness detection module.", 30,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Digital Pin\",\"default\":27,\"description\":\"GPIO for digital rain detected output\"},\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin for wetness level. -1 to disable.\"}}",
            new[] {
                Channel("rain_detected", "Rain Detected", "Boolean", "", null, true, 1),
                Channel("wetness_level", "Wetness Level", "Number", "%", 1, true, 2)
            });

        // Both channels are booleans with null decimal places. Sort orders 1 and 2 fix their
        // display order.
        AddOrUpdateSensor(db, "Water", "Water Leak Sensor", "Water leak detection sensor.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to sensor digital output\"}}",
            new[] {
                Channel("water_detected", "Water Detected", "Boolean", "", null, true, 1),
                Channel("leak_state", "Leak State", "Boolean", "", null, true, 2)
            });

        // The channel set repeats the key water_detected from the leak sensor. Keys only need to
        // be unique within one sensor type, because the merge compares keys per type.
        AddOrUpdateSensor(db, "Water", "Float Switch", "Simple float switch for water level detection.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to float switch. Use INPUT_PULLUP mode.\"}}",
            new[] {
                Channel("full_empty_state", "Full / Empty State", "Boolean", "", null, true, 1),
                Channel("water_detected", "Water Detected", "Boolean", "", null, true, 2)
            });

        // pulse_count is kept as a raw, non-triggerable channel beside the derived flow and volume
        // values.
        AddOrUpdateSensor(db, "Water", "YF-S201 Flow Sensor", "Water flow rate sensor.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to flow sensor pulse output. Must support interrupts.\"}}",
            new[] {
                Channel("flow_rate", "Flow Rate", "Number", "L/min", 2, true, 1),
                Channel("total_volume", "Total Volume", "Number", "L", 2, true, 2),
                Channel("pulse_count", "Pulse Count", "Number", "", 0, false, 3)
            });

        // --- Air / Gas ---

        AddOrUpdateSensor(db, "Air / Gas", "MQ-2 Gas / Smoke Sensor", "Smoke, LPG and combustible gas level sensor. Readings are estimates and not certified safety alarm values.", 30,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin connected to MQ-2 AOUT\"},\"dataPin\":{\"label\":\"Digital Pin\",\"default\":27,\"description\":\"GPIO pin for digital threshold output (optional). -1 to disable.\"}}",
            new[] {
                Channel("raw_gas", "Raw Gas Level", "Number", "", 0, true, 1),
                Channel("smoke_estimate", "Estimated Smoke Level", "Number", "", 0, true, 2),
                Channel("lpg_estimate", "Estimated LPG / Combustible Gas", "Number", "", 0, true, 3)
            });

        // The estimate channel carries the unit ppm with 0 decimals, while the raw channel has an
        // empty unit.
        AddOrUpdateSensor(db, "Air / Gas", "MQ-7 Carbon Monoxide Sensor", "Carbon monoxide gas level sensor. Readings are estimates and not certified safety alarm values.", 30,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin connected to MQ-7 AOUT\"}}",
            new[] {
                Channel("raw_co", "Raw CO Level", "Number", "", 0, true, 1),
                Channel("co_estimate", "Estimated CO Level", "Number", "ppm", 0, true, 2)
            });

        // Four channels, all numeric with 0 decimals and all triggerable; only co2_estimate has a
        // unit.
        AddOrUpdateSensor(db, "Air / Gas", "MQ-135 Air Quality Sensor", "General air quality sensor for CO2 estimate and common gas estimate values.", 30,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin connected to MQ-135 AOUT\"}}",
            new[] {
                Channel("raw_air_quality", "Raw Air Quality Level", "Number", "", 0, true, 1),
                Channel("air_quality_estimate", "Estimated Air Quality", "Number", "", 0, true, 2),
                Channel("co2_estimate", "Estimated CO2", "Number", "ppm", 0, true, 3),
                Channel("gas_estimate", "Estimated Gas Level", "Number", "", 0, true, 4)
            });

        // First UART entry. Its schema uses rxPin/txPin keys with defaults 16 and 17 in place of
        // data or I2C pins.
        AddOrUpdateSensor(db, "Air / Gas", "MH-Z19B CO2 Sensor", "CO2 sensor with ppm output.", 30,
            new[] { "MHZ19" },
            "{\"rxPin\":{\"label\":\"RX Pin (from sensor TX)\",\"default\":16,\"description\":\"UART RX pin receiving data from sensor\"},\"txPin\":{\"label\":\"TX Pin (to sensor RX)\",\"default\":17,\"description\":\"UART TX pin sending commands to sensor\"}}",
            new[] {
                Channel("co2_ppm", "CO2", "Number", "ppm", 0, true, 1),
                Channel("temperature", "Temperature", "Number", "°C", 1, true, 2)
            });

        // Same UART schema shape as MH-Z19B. The three particulate channels share one unit and one
        // decimal place.
        AddOrUpdateSensor(db, "Air / Gas", "PMS5003 / PMS7003 Particulate Sensor", "Particulate matter air quality sensor.", 30,
            new[] { "PMS Library" },
            "{\"rxPin\":{\"label\":\"RX Pin (from sensor TX)\",\"default\":16,\"description\":\"UART RX pin receiving data from sensor\"},\"txPin\":{\"label\":\"TX Pin (to sensor RX)\",\"default\":17,\"description\":\"UART TX pin sending commands to sensor\"}}",
            new[] {
                Channel("pm1_0", "PM1.0", "Number", "µg/m³", 1, true, 1),
                Channel("pm2_5", "PM2.5", "Number", "µg/m³", 1, true, 2),
                Channel("pm10", "PM10", "Number", "µg/m³", 1, true, 3)
            });

        // I2C schema identical to MPU6050 and BH1750; two integer channels with different units.
        AddOrUpdateSensor(db, "Air / Gas", "SGP30 Air Quality Sensor", "Digital indoor air quality sensor for TVOC and equivalent CO2.", 30,
            new[] { "Adafruit SGP30 Sensor" },
            "{\"sdaPin\":{\"label\":\"SDA Pin\",\"default\":21,\"description\":\"I2C data pin\"},\"sclPin\":{\"label\":\"SCL Pin\",\"default\":22,\"description\":\"I2C clock pin\"}}",
            new[] {
                Channel("tvoc", "TVOC", "Number", "ppb", 0, true, 1),
                Channel("eco2", "Equivalent CO2", "Number", "ppm", 0, true, 2)
            });

        // --- Fire / Flame ---

        AddOrUpdateSensor(db, "Fire / Flame", "IR Flame Sensor", "Infrared flame detection sensor. Not a certified fire alarm.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Digital Pin\",\"default\":27,\"description\":\"GPIO for digital flame detected output\"},\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin for flame intensity. -1 to disable.\"}}",
            new[] {
                Channel("flame_detected", "Flame Detected", "Boolean", "", null, true, 1),
                Channel("flame_intensity", "Flame Intensity", "Number", "%", 1, true, 2),
                Channel("raw_value", "Raw Sensor Value", "Number", "", 0, true, 3)
            });

        // --- Power Monitoring ---

        AddOrUpdateSensor(db, "Power Monitoring", "ACS712 Current Sensor", "Analog current sensor.", 10,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin connected to ACS712 output\"}}",
            new[] {
                Channel("current", "Current", "Number", "A", 3, true, 1),
                Channel("raw_voltage", "Raw Voltage", "Number", "V", 3, false, 2),
                Channel("raw_value", "Raw Sensor Value", "Number", "", 0, false, 3)
            });

        // Six channels; energy is the only one not triggerable. Current uses 3 decimals, while the
        // other numeric channels here use 2, except energy, which also uses 3.
        AddOrUpdateSensor(db, "Power Monitoring", "PZEM-004T Power Sensor", "AC voltage, current, power and energy monitoring sensor.", 10,
            new[] { "PZEM004Tv30" },
            "{\"rxPin\":{\"label\":\"RX Pin (from sensor TX)\",\"default\":16,\"description\":\"UART RX pin receiving data from PZEM\"},\"txPin\":{\"label\":\"TX Pin (to sensor RX)\",\"default\":17,\"description\":\"UART TX pin sending commands to PZEM\"}}",
            new[] {
                Channel("voltage", "Voltage", "Number", "V", 2, true, 1),
                Channel("current", "Current", "Number", "A", 3, true, 2),
                Channel("power", "Power", "Number", "W", 2, true, 3),
                Channel("energy", "Energy", "Number", "kWh", 3, false, 4),
                Channel("frequency", "Frequency", "Number", "Hz", 2, true, 5),
                Channel("power_factor", "Power Factor", "Number", "", 2, true, 6)
            });

        // --- Load / Weight ---

        AddOrUpdateSensor(db, "Load / Weight", "HX711 Load Cell Amplifier", "Common 24-bit ADC module for load cells and strain gauge weight sensors.", 10,
            new[] { "HX711 Arduino Library" },
            "{\"dataPin\":{\"label\":\"DT (Data) Pin\",\"default\":4,\"description\":\"GPIO pin connected to HX711 DT\"},\"sckPin\":{\"label\":\"SCK (Clock) Pin\",\"default\":5,\"description\":\"GPIO pin connected to HX711 SCK\"}}",
            new[] {
                Channel("weight_kg", "Weight", "Number", "kg", 3, true, 1),
                Channel("weight_g", "Weight", "Number", "g", 1, true, 2),
                Channel("raw_value", "Raw ADC Value", "Number", "", 0, false, 3),
                Channel("tare_offset", "Tare Offset", "Number", "", 0, false, 4),
                Channel("stable", "Stable Reading", "Boolean", "", null, true, 5)
            });

        // Differs from the single HX711 entry: weight_percent takes sort order 3 and there is no
        // tare_offset. If an older row for this name already held a tare_offset channel, it stays,
        // because merging never removes channels.
        AddOrUpdateSensor(db, "Load / Weight", "HX711 Scale / Four Load Cell Kit", "Common bathroom-scale style setup using four load cells through an HX711 amplifier.", 10,
            new[] { "HX711 Arduino Library" },
            "{\"dataPin\":{\"label\":\"DT (Data) Pin\",\"default\":4,\"description\":\"GPIO pin connected to HX711 DT\"},\"sckPin\":{\"label\":\"SCK (Clock) Pin\",\"default\":5,\"description\":\"GPIO pin connected to HX711 SCK\"}}",
            new[] {
                Channel("weight_kg", "Weight", "Number", "kg", 3, true, 1),
                Channel("weight_g", "Weight", "Number", "g", 1, true, 2),
                Channel("weight_percent", "Load Percent", "Number", "%", 1, true, 3),
                Channel("raw_value", "Raw ADC Value", "Number", "", 0, false, 4),
                Channel("stable", "Stable Reading", "Boolean", "", null, true, 5)
            });

        // The temperature channel here is labelled as the ADC's own temperature and is not
        // triggerable.
        AddOrUpdateSensor(db, "Load / Weight", "NAU7802 Load Cell ADC", "I2C 24-bit load cell ADC module for weighing, tension and force measurements.", 10,
            new[] { "SparkFun Qwiic Scale NAU7802 Arduino Library" },
            "{\"sdaPin\":{\"label\":\"SDA Pin\",\"default\":21,\"description\":\"I2C data pin\"},\"sclPin\":{\"label\":\"SCL Pin\",\"default\":22,\"description\":\"I2C clock pin\"}}",
            new[] {
                Channel("weight_kg", "Weight", "Number", "kg", 3, true, 1),
                Channel("weight_g", "Weight", "Number", "g", 1, true, 2),
                Channel("raw_value", "Raw ADC Value", "Number", "", 0, false, 3),
                Channel("temperature", "ADC Temperature", "Number", "°C", 1, false, 4),
                Channel("stable", "Stable Reading", "Boolean", "", null, true, 5)
            });

        // Mixes raw, percent, newton and boolean channels for a single analog input.
        AddOrUpdateSensor(db, "Load / Weight", "Force Sensitive Resistor / FSR", "Analog force or pressure sensor useful for presence, touch, pressure pad or rough load detection.", 10,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin connected to FSR voltage divider\"}}",
            new[] {
                Channel("raw_force", "Raw Force", "Number", "", 0, true, 1),
                Channel("force_percent", "Force / Pressure", "Number", "%", 1, true, 2),
                Channel("force_n", "Estimated Force", "Number", "N", 2, true, 3),
                Channel("pressed", "Pressed / Loaded", "Boolean", "", null, true, 4)
            });

        // Same weight channels as the HX711 entries, but read from one analog pin. It uses an
        // overload boolean in place of a stable flag.
        AddOrUpdateSensor(db, "Load / Weight", "Generic Load / Weight Sensor", "Generic weight, load or strain sensor with user-calibrated output.", 10,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin for sensor output\"}}",
            new[] {
                Channel("weight_kg", "Weight", "Number", "kg", 3, true, 1),
                Channel("weight_g", "Weight", "Number", "g", 1, true, 2),
                Channel("load_percent", "Load Percent", "Number", "%", 1, true, 3),
                Channel("raw_value", "Raw Value", "Number", "", 0, false, 4),
                Channel("overload", "Overload", "Boolean", "", null, true, 5)
            });

        // --- Weather ---

        AddOrUpdateSensor(db, "Weather", "Anemometer (Wind Speed)", "Cup anemometer for wind speed measurement, pulse-based via reed switch or hall sensor.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to anemometer pulse output. Must support interrupts.\"}}",
            new[] {
                Channel("wind_speed_kmh", "Wind Speed", "Number", "km/h", 1, true, 1),
                Channel("pulse_count", "Pulse Count", "Number", "", 0, false, 2)
            });

        // The only entry with a "Text" data type; its decimal places are null like the booleans.
        AddOrUpdateSensor(db, "Weather", "Wind Vane (Wind Direction)", "Resistor-ladder wind vane for compass wind direction, read via a single analog voltage divider (8-point compass).", 10,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC pin connected to the wind vane's resistor-ladder output\"}}",
            new[] {
                Channel("wind_direction_deg", "Wind Direction", "Number", "°", 0, true, 1),
                Channel("wind_direction_compass", "Wind Direction (Compass)", "Text", "", null, true, 2)
            });

        // Pulse-based like the anemometer, yet it has no pulse_count channel; both channels are
        // derived values.
        AddOrUpdateSensor(db, "Weather", "Rain Gauge (Tipping Bucket)", "Tipping bucket rain gauge, pulse-based — each tip represents a fixed volume of rainfall.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to the tipping bucket's reed switch. Must support interrupts.\"}}",
            new[] {
                Channel("precipitation_mm", "Precipitation (Total)", "Number", "mm", 1, true, 1),
                Channel("rain_rate_mm_hr", "Rain Rate", "Number", "mm/h", 1, true, 2)
            });

        // --- Generic / Custom ---

        AddOrUpdateSensor(db, "Generic / Custom", "Generic Analog Sensor", "Generic analog input sensor.", 30,
            Array.Empty<string>(),
            "{\"analogPin\":{\"label\":\"Analog Pin\",\"default\":34,\"description\":\"ADC-capable GPIO pin\"}}",
            new[] {
                Channel("raw_value", "Raw Value", "Number", "", 0, true, 1),
                Channel("percentage", "Percentage", "Number", "%", 1, true, 2),
                Channel("voltage", "Voltage", "Number", "V", 3, false, 3)
            });

        // Minimal digital entry: one Signal Pin with default 27 and one boolean channel.
        AddOrUpdateSensor(db, "Generic / Custom", "Generic Digital Sensor", "Generic digital on/off sensor.", 10,
            Array.Empty<string>(),
            "{\"dataPin\":{\"label\":\"Signal Pin\",\"default\":27,\"description\":\"GPIO pin connected to sensor digital output\"}}",
            new[] {
                Channel("state", "State", "Boolean", "", null, true, 1)
            });

        // Empty schema "{}" and no channels. On later runs the merge loop has nothing to walk
        // over, so any channels users added to this type are left alone.
        AddOrUpdateSensor(db, "Generic / Custom", "Custom Sensor", "User-defined sensor with custom data channels.", 60,
            Array.Empty<string>(),
            "{}",
            Array.Empty<SensorTypeChannel>());

        // Up to here every change was only tracked by the context. This call writes all staged
        // inserts and updates at once, so a caller sees no seeded rows until Seed returns without
        // throwing.
        db.SaveChanges();
    }

    /// <summary>
    /// Upserts one sensor type by exact Name. Category, description, poll seconds, libraries,
    /// schema and the built-in and enabled flags are overwritten on every run, so edits made to
    /// those fields elsewhere are reset here. A sensor whose name changes in this list is inserted
    /// as a new row, and the old row is left untouched.
    /// </summary>
    private static void AddOrUpdateSensor(
        AppDbContext db, string category, string name, string description, int defaultPollSeconds,
        string[] libs, string gpioSchema,
        IEnumerable<SensorTypeChannel> channels)
    {
        // Stored as JSON text; for example, new[] { "BH1750" } becomes ["BH1750"] and an empty
        // array becomes [].
        var requiredLibsJson = System.Text.Json.JsonSerializer.Serialize(libs);

        // Include loads the existing channels, so the merge below can match them by key. Without
        // it, the navigation could appear empty and every template channel would be added again.
        var st = db.SensorTypes.Include(s => s.Channels).FirstOrDefault(s => s.Name == name);

        // A null result means no row with this exact name exists in the database yet.
        if (st is null)
        {
            // CreatedAtUtc is set only here, on insert; the update branch leaves the original
            // timestamp as it was.
            st = new SensorType
            {
                Category = category,
                Name = name,
                Description = description,
                DefaultPollSeconds = defaultPollSeconds,
                RequiredLibrariesJson = requiredLibsJson,
                GpioPinSchemaJson = gpioSchema,
                IsBuiltIn = true,
                IsEnabled = true,
                CreatedAtUtc = DateTime.UtcNow
            };
            // Only staged for insertion; the row gets written when Seed calls SaveChanges.
            db.SensorTypes.Add(st);
        }
        else
        {
            // Name is not reassigned, since it is the lookup key and already equals the name
            // passed in.
            st.Category = category;
            st.Description = description;
            st.DefaultPollSeconds = defaultPollSeconds;
            st.RequiredLibrariesJson = requiredLibsJson;
            st.GpioPinSchemaJson = gpioSchema;
            // Forced back to true on every run, so a built-in type that was marked otherwise is
            // restored to built-in.
            st.IsBuiltIn = true;
            // This also re-enables a built-in type that was disabled since the last run.
            st.IsEnabled = true;
        }

        // Add channels that don't exist yet (don't remove user-added ones)
        foreach (var tpl in channels)
        {
            // Matching is by ChannelKey within this sensor type only. If a template list held a
            // key twice, the first copy would be added and the second would update it in memory.
            var existing = st.Channels.FirstOrDefault(c => c.ChannelKey == tpl.ChannelKey);
            // Template channels missing from the type are added. Existing channels whose keys are
            // absent from the template are never deleted.
            if (existing is null)
            {
                // The template object itself becomes the tracked child entity. This is fine
                // because Channel builds a fresh instance for each call.
                st.Channels.Add(tpl);
            }
            else
            {
                // Update metadata of existing channels
                existing.DisplayName = tpl.DisplayName;
                // Every template field except ChannelKey is copied. The key stays, because it is
                // what links stored readings and settings to this channel.
                existing.DataType = tpl.DataType;
                existing.Unit = tpl.Unit;
                // Copies nulls as well, so a channel that became Boolean loses its decimal places.
                existing.DecimalPlaces = tpl.DecimalPlaces;
                existing.IsTriggerable = tpl.IsTriggerable;
                // The template always carries true, so this re-enables by default any existing
                // channel whose default flag was cleared.
                existing.IsDefaultEnabled = tpl.IsDefaultEnabled;
                // SortOrder is overwritten, so each seeded channel keeps the position given in
                // this file; user-added channels keep their own.
                existing.SortOrder = tpl.SortOrder;
            }
        }
    }

    /// <summary>
    /// Builds a detached channel template and does not touch the database. Pass null decimal places
    /// for Boolean or Text data and an empty unit when none applies.
    /// </summary>
    private static SensorTypeChannel Channel(
        string key, string displayName, string dataType, string unit,
        int? decimalPlaces, bool isTriggerable, int sortOrder)
    {
        // IsDefaultEnabled is always true for seeded channels, because no parameter controls it.
        return new SensorTypeChannel
        {
            ChannelKey = key,
            DisplayName = displayName,
            DataType = dataType,
            Unit = unit,
            DecimalPlaces = decimalPlaces,
            IsTriggerable = isTriggerable,
            IsDefaultEnabled = true,
            SortOrder = sortOrder
        };
    }
}
