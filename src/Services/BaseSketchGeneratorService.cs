/*
 * Builds the complete firmware sketch for one board as a single string. It first derives the
 * output pin list from the variant's GPIO range and escapes the Wi-Fi credentials into C string
 * literals. It then appends config constants, helper functions, the OTA web server, the MQTT
 * client and setup/loop, in the order C needs them declared. The resulting firmware joins Wi-Fi,
 * accepts an authenticated firmware upload over HTTP, and uses MQTT topics keyed by BOARD_ID to
 * publish heartbeats and receive output levels. Only the FQBN selects the chip-specific lines.
 */
using System.Text;
using EvdeLia.Models;

namespace EvdeLia.Services;

/// <summary>
/// Generates the "Base Firmware v3.0.0" Arduino sketch for A-HAP.
///
/// The output pin list is built from BoardVariant.GpioMin, GpioMax and ReservedGpiosCsv,
/// skipping the input-only GPIOs 34–39. GPIO 2 is used as a fallback if the computed
/// range is empty.
/// </summary>
public class BaseSketchGeneratorService
{
    /// <summary>
    /// Supplies the key written into BOARD_KEY, which the sketch uses both as the MQTT password and
    /// as the sign-in password checked on the /update upload.
    /// </summary>
    private readonly BoardKeyService _boardKey;

    public BaseSketchGeneratorService(BoardKeyService boardKey) => _boardKey = boardKey;

    /// <summary>
    /// Nothing is cached, so each call returns a fresh sketch. A null wifi writes placeholder
    /// credentials, so the sketch still compiles. In the emitted sketch serverPort is only printed
    /// at boot, and the OTA server always listens on port 80.
    /// </summary>
    public string GenerateBaseSketch(
        BoardDevice board,
        BoardVariant variant,
        BoardWifiSettings? wifi,
        string serverHost,
        int serverPort,
        int mqttPort = 1883)
    {
        // The chip family comes from a case-insensitive substring match on the FQBN. When both
        // flags are false the board is treated as a classic ESP32 and gets those pin exclusions in
        // isUsableOutputPin.
        var isC3 = variant.Fqbn.Contains("esp32c3", StringComparison.OrdinalIgnoreCase);
        var isS3 = variant.Fqbn.Contains("esp32s3", StringComparison.OrdinalIgnoreCase);

        var reserved  = ParseReservedGpios(variant.ReservedGpiosCsv);
        var inputOnly = new HashSet<int> { 34, 35, 36, 37, 38, 39 };

        // Enumerable.Range takes a count, so GpioMax - GpioMin + 1 makes the range inclusive. For
        // example, GpioMin 0, GpioMax 39 and reserved "0,1,3" leave 2 and 4 through 33, because
        // 34–39 are also dropped. A GpioMax below GpioMin - 1 gives a negative count, and Range
        // throws ArgumentOutOfRangeException.
        var allPins = Enumerable
            .Range(variant.GpioMin, variant.GpioMax - variant.GpioMin + 1)
            .Where(p => !reserved.Contains(p) && !inputOnly.Contains(p))
            .ToList();

        // The emitted array needs at least one element, because an empty brace list would declare
        // a zero-length array, which standard C++ rejects.
        if (allPins.Count == 0) allPins.Add(2); // safe fallback

        // A null settings object or null field falls back to placeholder text. Escaping stops a
        // quote or backslash in the SSID or password from ending the C literal early: a password
        // of a"b is written as a\"b.
        var ssid       = EscapeCString(wifi?.Ssid     ?? "Your_SSID");
        var password   = EscapeCString(wifi?.Password ?? "Your_Password");
        // The version string ends in the sanitized variant name, so a variant named "ESP32 Dev"
        // gives 3.0.0-base-esp32-dev. The board reports this value in every heartbeat and on GET
        // /.
        var firmwareVer = $"3.0.0-base-{SanitizeName(variant.Name)}";
        var pinsCsv    = string.Join(", ", allPins);

        var sb = new StringBuilder();

        sb.AppendLine("// =============================================================================");
        sb.AppendLine("// A-HAP OTA Base Firmware");
        sb.AppendLine($"// Version: 3.0.0");
        sb.AppendLine($"// Board Variant : {variant.Name}");
        sb.AppendLine($"// Board ID      : {board.RoleId}");
        // The UTC timestamp makes the sketch text differ between calls even when every input is
        // identical.
        sb.AppendLine($"// Generated     : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine("//");
        sb.AppendLine("// v3.0.0 — MQTT for heartbeat/telemetry/output-push; HTTP for OTA only.");
        sb.AppendLine("// Flash once via USB. A-HAP pushes all future updates wirelessly.");
        sb.AppendLine("//");
        sb.AppendLine("// Required Arduino libraries (install via Library Manager):");
        sb.AppendLine("//   - PubSubClient (by Nick O'Leary)");
        sb.AppendLine("//   - ArduinoJson  (by Benoit Blanchon)");
        sb.AppendLine("// =============================================================================");
        sb.AppendLine();

        // ── Includes ─────────────────────────────────────────────────────────
        sb.AppendLine("#define MQTT_MAX_PACKET_SIZE 2048");
        sb.AppendLine("#include <WiFi.h>");
        sb.AppendLine("#include <PubSubClient.h>");
        sb.AppendLine("#include <ArduinoJson.h>");
        sb.AppendLine("#include <WebServer.h>");
        sb.AppendLine("#include <Update.h>");
        sb.AppendLine();

        // ── Board identity ────────────────────────────────────────────────────
        sb.AppendLine("// =======================");
        sb.AppendLine("// BOARD CONFIG");
        sb.AppendLine("// =======================");
        // BOARD_ID also forms the MQTT topic names and the client id at runtime. Two boards with
        // the same RoleId would therefore share topics and present the same client id to the
        // broker.
        sb.AppendLine($"const int   BOARD_ID         = {board.RoleId};");
        sb.AppendLine($"const char* SERVER_HOST      = \"{serverHost}\";");
        sb.AppendLine($"const int   SERVER_PORT      = {serverPort};");
        sb.AppendLine($"const int   MQTT_PORT        = {mqttPort};");
        sb.AppendLine($"const char* FIRMWARE_VERSION = \"{firmwareVer}\";");
        sb.AppendLine($"const char* BOARD_USER       = \"{BoardKeyService.UserName}\";  // MQTT and OTA sign-in");
        sb.AppendLine($"const char* BOARD_KEY        = \"{_boardKey.Key}\";");
        sb.AppendLine();

        // ── WiFi credentials ──────────────────────────────────────────────────
        sb.AppendLine("// =======================");
        sb.AppendLine("// WIFI CONFIG");
        sb.AppendLine("// =======================");
        sb.AppendLine($"const char* WIFI_SSID        = \"{ssid}\";");
        sb.AppendLine($"const char* WIFI_PASSWORD    = \"{password}\";");
        sb.AppendLine();

        // Static addressing is emitted switched off, so connectToWiFi skips WiFi.config. The zero
        // addresses below apply only if STATIC_IP_ENABLED is edited to true in the sketch.
        sb.AppendLine("const bool  STATIC_IP_ENABLED = false;");
        sb.AppendLine("IPAddress   LOCAL_IP(0, 0, 0, 0);");
        sb.AppendLine("IPAddress   GATEWAY(0, 0, 0, 0);");
        sb.AppendLine("IPAddress   SUBNET(255, 255, 255, 0);");
        sb.AppendLine("IPAddress   PRIMARY_DNS(8, 8, 8, 8);");
        sb.AppendLine("IPAddress   SECONDARY_DNS(8, 8, 4, 4);");
        sb.AppendLine();

        // ── MQTT topics ───────────────────────────────────────────────────────
        sb.AppendLine("// =======================");
        sb.AppendLine("// MQTT TOPICS");
        sb.AppendLine("// =======================");
        // connectMqtt fills these buffers with snprintf. The longest name,
        // "ahap/board/<id>/heartbeat", is at most 32 characters even for an 11-character negative
        // int, so it fits in 64 bytes.
        sb.AppendLine("char TOPIC_HEARTBEAT[64];");
        sb.AppendLine("char TOPIC_TELEMETRY[64];");
        sb.AppendLine("char TOPIC_OUTPUTS[64];");
        sb.AppendLine("char TOPIC_STATUS[64];");
        sb.AppendLine();

        // ── Relay outputs ─────────────────────────────────────────────────────
        sb.AppendLine("// =======================");
        sb.AppendLine("// RELAY / OUTPUT SECTION");
        // This comment line shows the raw reserved CSV, including pins that were dropped.
        // OUTPUT_PINS below holds only the filtered list.
        sb.AppendLine($"// {variant.Name}: GPIO {variant.GpioMin}–{variant.GpioMax}, reserved: {variant.ReservedGpiosCsv}");
        sb.AppendLine("// =======================");
        // The doubled braces in the interpolated string emit literal braces, giving for example
        // const int OUTPUT_PINS[] = { 2, 4, 5 };. The sketch derives the count itself with sizeof,
        // so no C# count is written.
        sb.AppendLine($"const int OUTPUT_PINS[]    = {{ {pinsCsv} }};");
        sb.AppendLine("const int OUTPUT_PIN_COUNT = sizeof(OUTPUT_PINS) / sizeof(OUTPUT_PINS[0]);");
        sb.AppendLine();

        // ── Timing ────────────────────────────────────────────────────────────
        sb.AppendLine("// =======================");
        sb.AppendLine("// TIMING");
        sb.AppendLine("// =======================");
        sb.AppendLine("const unsigned long HEARTBEAT_MS         = 15000;   // MQTT heartbeat every 15s");
        sb.AppendLine("const unsigned long MQTT_RECONNECT_MS    = 5000;    // retry MQTT connect every 5s");
        sb.AppendLine("const unsigned long WIFI_RETRY_MS        = 10000;");
        sb.AppendLine("const unsigned long WIFI_CONNECT_TIMEOUT = 20000;");
        sb.AppendLine();
        // Every check in loop has the form now - last >= interval on unsigned long, so it keeps
        // working when millis() wraps. Because the timers start at 0, the first Wi-Fi retry after
        // a failed boot connection cannot run before millis() reaches 10000.
        sb.AppendLine("unsigned long lastHeartbeatMs    = 0;");
        sb.AppendLine("unsigned long lastMqttReconnect  = 0;");
        sb.AppendLine("unsigned long lastWiFiRetryMs    = 0;");
        sb.AppendLine();
        // The upload callback sets otaInProgress, and it makes loop return right after
        // handleClient. This pauses the Wi-Fi and MQTT watchdogs and heartbeats while firmware is
        // written. It is cleared on an aborted upload and when the final POST handler runs.
        sb.AppendLine("volatile bool otaInProgress  = false;");
        sb.AppendLine("bool          otaServerStarted = false;");
        sb.AppendLine();
        sb.AppendLine("WiFiClient   wifiClient;");
        sb.AppendLine("PubSubClient mqttClient(wifiClient);");
        // The handlers are registered and the server begun only once, in setupOtaServer, guarded
        // by otaServerStarted. Until then loop does not call handleClient.
        sb.AppendLine("WebServer    otaServer(80);");
        sb.AppendLine();

        // ── WiFi helpers ──────────────────────────────────────────────────────
        sb.AppendLine("""
// =============================================================================
// WiFi helpers
// =============================================================================
String wifiStatusText(wl_status_t s) {
  switch (s) {
    case WL_IDLE_STATUS:      return "WL_IDLE_STATUS";
    case WL_NO_SSID_AVAIL:   return "WL_NO_SSID_AVAIL";
    case WL_CONNECTED:       return "WL_CONNECTED";
    case WL_CONNECT_FAILED:  return "WL_CONNECT_FAILED";
    case WL_CONNECTION_LOST: return "WL_CONNECTION_LOST";
    case WL_DISCONNECTED:    return "WL_DISCONNECTED";
    default:                 return "UNKNOWN(" + String((int)s) + ")";
  }
}

void scanWiFiNetworks() {
  int n = WiFi.scanNetworks(false, true);
  if (n <= 0) { Serial.println("No networks found."); WiFi.scanDelete(); return; }
  for (int i = 0; i < n; i++) {
    Serial.print(i + 1); Serial.print(": "); Serial.print(WiFi.SSID(i));
    Serial.print(" RSSI:"); Serial.print(WiFi.RSSI(i)); Serial.println("dBm");
  }
  WiFi.scanDelete();
}

""");

        // ── WiFi connection ───────────────────────────────────────────────────
        sb.AppendLine("// =============================================================================");
        sb.AppendLine("// WiFi connection");
        sb.AppendLine("// =============================================================================");
        // Returns at once when already connected. Otherwise it resets the station (no flash
        // persistence, sleep off), starts the connection and polls every 500 ms for up to
        // WIFI_CONNECT_TIMEOUT (20 s). On failure it prints the status and a full network scan
        // before returning false, so each failed retry from loop blocks for the timeout plus the
        // scan.
        sb.AppendLine("bool connectToWiFi() {");
        sb.AppendLine("  if (WiFi.status() == WL_CONNECTED) return true;");
        sb.AppendLine("  Serial.println();");
        sb.AppendLine($"  Serial.println(\"Connecting to WiFi ({EscapeCString(variant.Name)})...\");");
        sb.AppendLine("  WiFi.persistent(false);");
        sb.AppendLine("  WiFi.mode(WIFI_STA);");
        sb.AppendLine("  WiFi.setSleep(false);");
        sb.AppendLine("  WiFi.disconnect(true, false);");
        sb.AppendLine("  delay(500);");
        sb.AppendLine("  if (STATIC_IP_ENABLED) {");
        sb.AppendLine("    if (!WiFi.config(LOCAL_IP, GATEWAY, SUBNET, PRIMARY_DNS, SECONDARY_DNS))");
        sb.AppendLine("      Serial.println(\"WARNING: WiFi.config failed. Falling back to DHCP.\");");
        sb.AppendLine("  }");
        sb.AppendLine("  WiFi.begin(WIFI_SSID, WIFI_PASSWORD);");
        // Transmit power is lowered only for FQBNs containing esp32c3, and only after WiFi.begin.
        // Other chips keep the library default.
        if (isC3)
        {
            sb.AppendLine("  // ESP32-C3 Super Mini: PCB trace antenna needs reduced TX power.");
            sb.AppendLine("  WiFi.setTxPower(WIFI_POWER_8_5dBm);");
        }
        sb.AppendLine("  Serial.print(\"Connecting\");");
        sb.AppendLine("  unsigned long start = millis();");
        // millis() - start is an unsigned subtraction, so the timeout still ends correctly if
        // millis() wraps during the wait.
        sb.AppendLine("  while (WiFi.status() != WL_CONNECTED && millis() - start < WIFI_CONNECT_TIMEOUT) {");
        sb.AppendLine("    delay(500); Serial.print(\".\");");
        sb.AppendLine("  }");
        sb.AppendLine("  Serial.println();");
        sb.AppendLine("  if (WiFi.status() == WL_CONNECTED) {");
        sb.AppendLine("    Serial.print(\"Connected. IP: \"); Serial.println(WiFi.localIP());");
        sb.AppendLine("    Serial.print(\"RSSI: \"); Serial.print(WiFi.RSSI()); Serial.println(\" dBm\");");
        sb.AppendLine("    return true;");
        sb.AppendLine("  }");
        sb.AppendLine("  Serial.println(\"WiFi failed.\");");
        sb.AppendLine("  Serial.print(\"Status: \"); Serial.println(wifiStatusText(WiFi.status()));");
        sb.AppendLine("  scanWiFiNetworks();");
        sb.AppendLine("  return false;");
        sb.AppendLine("}");
        sb.AppendLine();

        // ── OTA HTTP server (HTTP — not replaced by MQTT) ─────────────────────
        sb.AppendLine("""
// =============================================================================
// OTA HTTP server (HTTP — not replaced by MQTT)
// =============================================================================
void setupOtaServer() {
  if (otaServerStarted) return;
  if (WiFi.status() != WL_CONNECTED) return;

  otaServer.on("/", HTTP_GET, []() {
    String json = "{\"board\":" + String(BOARD_ID)
                + ",\"firmware\":\"" + String(FIRMWARE_VERSION) + "\""
                + ",\"ip\":\"" + WiFi.localIP().toString() + "\"}";
    otaServer.send(200, "application/json", json);
  });

  otaServer.on("/update", HTTP_POST, []() {
    if (!otaServer.authenticate(BOARD_USER, BOARD_KEY)) { otaServer.requestAuthentication(); return; }
    otaInProgress = false;
    otaServer.sendHeader("Connection", "close");
    bool ok = !Update.hasError();
    otaServer.send(200, "text/plain", ok ? "Update OK - rebooting" : "Update FAILED");
    delay(500);
    if (ok) ESP.restart();
  }, []() {
    // Runs before the handler above: nothing is flashed without the board key.
    if (!otaServer.authenticate(BOARD_USER, BOARD_KEY)) return;
    HTTPUpload& upload = otaServer.upload();
    if (upload.status == UPLOAD_FILE_START) {
      otaInProgress = true;
      Serial.printf("OTA: %s\n", upload.filename.c_str());
      if (!Update.begin(UPDATE_SIZE_UNKNOWN)) Update.printError(Serial);
    } else if (upload.status == UPLOAD_FILE_WRITE) {
      if (Update.write(upload.buf, upload.currentSize) != upload.currentSize) Update.printError(Serial);
    } else if (upload.status == UPLOAD_FILE_END) {
      if (Update.end(true)) Serial.printf("OTA complete: %u bytes\n", upload.totalSize);
      else Update.printError(Serial);
    } else if (upload.status == UPLOAD_FILE_ABORTED) {
      Update.abort();
      otaInProgress = false;
    }
  });

  otaServer.begin();
  otaServerStarted = true;
  Serial.println("OTA server: http://" + WiFi.localIP().toString() + "/update");
}

""");

        // ── Output helpers ────────────────────────────────────────────────────
        sb.AppendLine("// =============================================================================");
        sb.AppendLine("// Outputs");
        sb.AppendLine("// =============================================================================");
        // This function runs on the board as a second filter over OUTPUT_PINS, with ranges fixed
        // at generation time from the FQBN. S3 excludes 22–34, C3 gets only the negative check,
        // and every other chip excludes 34–39 and 6–11. The C# list already lacks 34–39, so for a
        // classic ESP32 only 6–11 can still be dropped here.
        sb.AppendLine("bool isUsableOutputPin(int pin) {");
        sb.AppendLine("  if (pin < 0) return false;");
        // With an esp32s3 FQBN, a listed GPIO 26 is skipped by both setupOutputs and
        // applyOutputState, so it is never configured or driven.
        if (isS3)
        {
            sb.AppendLine("  if (pin >= 22 && pin <= 34) return false;");
        }
        else if (!isC3)
        {
            sb.AppendLine("  if (pin >= 34 && pin <= 39) return false;");
            sb.AppendLine("  if (pin >= 6  && pin <= 11) return false;");
        }
        sb.AppendLine("  return true;");
        sb.AppendLine("}");
        sb.AppendLine();
        // setupOutputs writes LOW before switching each pin to OUTPUT, so the pin starts driving
        // low. applyOutputState expects a JSON object keyed by pin number as text: {"4":1,"5":0}
        // sets GPIO4 HIGH and GPIO5 LOW. Pins absent from the object keep their level, and keys
        // for unlisted pins are ignored. A parse error changes nothing, and a non-numeric value
        // reads as 0 and drives LOW.
        sb.AppendLine("""
void setupOutputs() {
  for (int i = 0; i < OUTPUT_PIN_COUNT; i++) {
    int pin = OUTPUT_PINS[i];
    if (!isUsableOutputPin(pin)) continue;
    digitalWrite(pin, LOW);
    pinMode(pin, OUTPUT);
    Serial.print("Output GPIO"); Serial.println(pin);
  }
  Serial.println("Outputs configured.");
}

void applyOutputState(const char* payload, unsigned int length) {
  StaticJsonDocument<1024> doc;
  if (deserializeJson(doc, payload, length)) return;
  for (int i = 0; i < OUTPUT_PIN_COUNT; i++) {
    int pin = OUTPUT_PINS[i];
    if (!isUsableOutputPin(pin)) continue;
    char key[8];
    itoa(pin, key, 10);
    if (doc.containsKey(key)) {
      int level = doc[key] | 0;
      digitalWrite(pin, level ? HIGH : LOW);
      Serial.print("GPIO"); Serial.print(pin); Serial.print("="); Serial.println(level);
    }
  }
}

""");

        // ── MQTT ──────────────────────────────────────────────────────────────
        sb.AppendLine("""
// =============================================================================
// MQTT
// =============================================================================
void mqttCallback(char* topic, byte* payload, unsigned int length) {
  // Only topic we subscribe to is TOPIC_OUTPUTS
  applyOutputState((char*)payload, length);
}

void sendHeartbeat() {
  if (!mqttClient.connected()) return;
  char buf[128];
  snprintf(buf, sizeof(buf),
    "{\"board\":%d,\"ip\":\"%s\",\"firmware\":\"%s\"}",
    BOARD_ID, WiFi.localIP().toString().c_str(), FIRMWARE_VERSION);
  mqttClient.publish(TOPIC_HEARTBEAT, buf);
  Serial.println("Heartbeat published.");
}

bool connectMqtt() {
  if (mqttClient.connected()) return true;
  snprintf(TOPIC_HEARTBEAT, sizeof(TOPIC_HEARTBEAT), "ahap/board/%d/heartbeat", BOARD_ID);
  snprintf(TOPIC_TELEMETRY, sizeof(TOPIC_TELEMETRY), "ahap/board/%d/telemetry", BOARD_ID);
  snprintf(TOPIC_OUTPUTS,   sizeof(TOPIC_OUTPUTS),   "ahap/board/%d/outputs",   BOARD_ID);
  snprintf(TOPIC_STATUS,    sizeof(TOPIC_STATUS),     "ahap/board/%d/status",    BOARD_ID);

  mqttClient.setServer(SERVER_HOST, MQTT_PORT);
  mqttClient.setCallback(mqttCallback);
  mqttClient.setBufferSize(2048);

  char clientId[32];
  snprintf(clientId, sizeof(clientId), "ahap-board-%d", BOARD_ID);

  Serial.print("Connecting to MQTT broker...");
  if (mqttClient.connect(clientId, BOARD_USER, BOARD_KEY, TOPIC_STATUS, 1, true, "offline")) {
    mqttClient.publish(TOPIC_STATUS, "online", true);
    mqttClient.subscribe(TOPIC_OUTPUTS, 1);
    Serial.println(" connected.");
    sendHeartbeat();
    return true;
  }

  Serial.print(" failed, rc="); Serial.println(mqttClient.state());
  return false;
}

""");

        // ── Setup & loop ──────────────────────────────────────────────────────
        sb.AppendLine("// =============================================================================");
        sb.AppendLine("// Setup + loop");
        sb.AppendLine("// =============================================================================");
        sb.AppendLine("void setup() {");
        sb.AppendLine("  Serial.begin(115200);");
        sb.AppendLine("  delay(2000);");
        sb.AppendLine("  Serial.println();");
        sb.AppendLine($"  Serial.println(\"A-HAP v3.0.0 Base — {EscapeCString(variant.Name)}\");");
        sb.AppendLine("  Serial.println(\"Board ID: \" + String(BOARD_ID));");
        sb.AppendLine("  Serial.println(\"Server:   \" + String(SERVER_HOST) + \":\" + SERVER_PORT);");
        sb.AppendLine("  Serial.println(\"MQTT:     \" + String(SERVER_HOST) + \":\" + MQTT_PORT);");
        sb.AppendLine();
        // Outputs are configured before any network step, so they are held LOW even if Wi-Fi never
        // connects.
        sb.AppendLine("  setupOutputs();");
        sb.AppendLine();
        // If this first connection fails, OTA and MQTT are left to the Wi-Fi watchdog in loop.
        sb.AppendLine("  if (connectToWiFi()) {");
        sb.AppendLine("    setupOtaServer();");
        // connectMqtt builds the four topic names from BOARD_ID and connects with BOARD_USER and
        // BOARD_KEY. It registers a retained last-will of "offline" on the status topic at QoS 1.
        // It then publishes a retained "online", subscribes to the outputs topic at QoS 1 and
        // sends one heartbeat, so a retained outputs message is applied right after each connect.
        sb.AppendLine("    connectMqtt();");
        sb.AppendLine("  }");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("void loop() {");
        // handleClient runs before the otaInProgress check, so upload chunks keep arriving while
        // everything else in loop is paused.
        sb.AppendLine("  if (otaServerStarted) otaServer.handleClient();");
        sb.AppendLine("  if (otaInProgress) return;");
        sb.AppendLine();
        sb.AppendLine("  unsigned long now = millis();");
        sb.AppendLine();
        sb.AppendLine("  // WiFi watchdog");
        // While Wi-Fi is down, every pass returns here, so MQTT is never touched. A reconnect
        // attempt happens at most every WIFI_RETRY_MS, and each attempt can block for its full
        // timeout.
        sb.AppendLine("  if (WiFi.status() != WL_CONNECTED) {");
        sb.AppendLine("    if (now - lastWiFiRetryMs >= WIFI_RETRY_MS) {");
        sb.AppendLine("      lastWiFiRetryMs = now;");
        sb.AppendLine("      if (connectToWiFi()) {");
        sb.AppendLine("        setupOtaServer();");
        sb.AppendLine("        connectMqtt();");
        // connectMqtt already sends a heartbeat when it succeeds, so the timer restarts here to
        // avoid a second one on the next pass.
        sb.AppendLine("        lastHeartbeatMs = now;");
        sb.AppendLine("      }");
        sb.AppendLine("    }");
        sb.AppendLine("    return;");
        sb.AppendLine("  }");
        sb.AppendLine();
        // Starts the OTA server when Wi-Fi is up but the server was never started, for example
        // when the link returned without passing through the retry branch. setupOtaServer returns
        // early once started.
        sb.AppendLine("  if (!otaServerStarted) setupOtaServer();");
        sb.AppendLine();
        sb.AppendLine("  // MQTT watchdog");
        // mqttClient.loop() is what delivers incoming outputs messages to mqttCallback, and it is
        // called only while connected. Reconnect attempts are spaced by MQTT_RECONNECT_MS.
        sb.AppendLine("  if (!mqttClient.connected()) {");
        sb.AppendLine("    if (now - lastMqttReconnect >= MQTT_RECONNECT_MS) {");
        sb.AppendLine("      lastMqttReconnect = now;");
        sb.AppendLine("      connectMqtt();");
        sb.AppendLine("    }");
        sb.AppendLine("  } else {");
        sb.AppendLine("    mqttClient.loop();");
        sb.AppendLine("    if (now - lastHeartbeatMs >= HEARTBEAT_MS) {");
        sb.AppendLine("      lastHeartbeatMs = now;");
        sb.AppendLine("      sendHeartbeat();");
        sb.AppendLine("    }");
        sb.AppendLine("  }");
        sb.AppendLine("}");

        return sb.ToString();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static HashSet<int> ParseReservedGpios(string csv)
    {
        // A null or blank CSV gives an empty set. Entries that fail int.TryParse are skipped, and
        // duplicates collapse, so "0, 1, x,3,3" yields {0, 1, 3}.
        var result = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(csv)) return result;
        foreach (var part in csv.Split(','))
            if (int.TryParse(part.Trim(), out var pin))
                result.Add(pin);
        return result;
    }

    /// <summary>
    /// Lower-cases the name, replaces every character that is not a letter or digit with '-', and
    /// trims dashes only at the ends. " ESP32-C3 (Mini) " becomes esp32-c3--mini, keeping the inner
    /// run of dashes.
    /// </summary>
    private static string SanitizeName(string name) =>
        new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    /// <summary>
    /// Backslashes must be doubled first; otherwise the backslash added before a quote would be
    /// doubled too, leaving \\" which ends the literal. C:\x"y becomes C:\\x\"y. Newlines become \n
    /// and carriage returns are dropped, while tabs and other control characters pass through
    /// unchanged.
    /// </summary>
    private static string EscapeCString(string value) =>
        value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "");
}
