/*
 * Console BLE central that checks the adapter and then runs one mode. The modes are: list
 * advertisements (--alle), dump a device's GATT services (--dienste), exchange FE-C pages over a
 * custom GATT service (--tacx), or scan for the first advertiser of the Fitness Machine or Heart
 * Rate service and connect to it. For a fitness machine it reads the feature and power-range
 * characteristics into static fields, subscribes to Indoor Bike Data and the Control Point, and
 * runs a console loop that writes control-point commands. Indications come back through
 * OnControlPointResponse, which completes waiters that SendAndAwaitAsync registers in a dictionary
 * keyed by request opcode. The FE-C path wraps 8-byte data pages in ANT frames for writing, and
 * reassembles notified bytes into frames before decoding pages. Notification handlers draw decoded
 * values onto reserved console rows, all shared state is static, and the running flag cleared by
 * Ctrl+C ends scans and input loops.
 */
using System.Buffers.Binary;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Storage.Streams;
using Serilog;

namespace BleFtmsTester;

/// <summary>
/// Test-Werkzeug für das BLE-Fitness-Machine-Protokoll (FTMS): verbindet sich als BLE-Central
/// (GATT-Client) mit einem FTMS-fähigen Gerät bzw. einem Pulsmesser, liest Indoor Bike Data
/// bzw. Heart Rate Measurement und erlaubt auf FTMS-Geräten das Senden von Steuerbefehlen.
/// </summary>
internal class Program
{
    /// <summary>
    /// Full 128-bit UUIDs are built from the 16-bit SIG assigned numbers through MakeUuid, so they
    /// compare directly with the Guid values Windows reports for advertised services and GATT
    /// attributes.
    /// </summary>
    private static readonly Guid FitnessMachineServiceUuid = MakeUuid(0x1826);
    private static readonly Guid FitnessMachineFeatureUuid = MakeUuid(0x2ACC);
    private static readonly Guid IndoorBikeDataUuid = MakeUuid(0x2AD2);
    private static readonly Guid SupportedPowerRangeUuid = MakeUuid(0x2AD8);
    private static readonly Guid FitnessMachineControlPointUuid = MakeUuid(0x2AD9);
    private static readonly Guid HeartRateServiceUuid = MakeUuid(0x180D);
    private static readonly Guid HeartRateMeasurementUuid = MakeUuid(0x2A37);

    /// <summary>
    /// FTMS Control Point request opcodes. The opcode is the first byte of every written payload
    /// and the key under which SendAndAwaitAsync waits for the matching response.
    /// </summary>
    private const byte OpRequestControl = 0x00;
    private const byte OpReset = 0x01;
    private const byte OpSetTargetPower = 0x05;
    private const byte OpStartOrResume = 0x07;
    private const byte OpStopOrPause = 0x08;
    /// <summary>
    /// Opcode that opens every control-point indication; the next byte echoes the request opcode
    /// and the third carries the result code.
    /// </summary>
    private const byte OpResponseCode = 0x80;
    /// <summary>
    /// Parameter byte sent after OpStopOrPause to choose between stopping and pausing.
    /// </summary>
    private const byte StopParam = 0x01;
    private const byte PauseParam = 0x02;

    /// <summary>
    /// Cleared by the Ctrl+C handler. It is volatile because the cancel-key callback writes it on
    /// its own thread while scan waits and input loops poll it elsewhere.
    /// </summary>
    private static volatile bool running = true;
    /// <summary>
    /// Set by RunFtmsAsync once the characteristic is found; null means no control commands can be
    /// sent, which SendControlCommandAsync and both probes check first.
    /// </summary>
    private static GattCharacteristic? controlPointCharacteristic;

    /// <summary>
    /// How long SendAndAwaitAsync waits for an indication after a successful write before reporting
    /// silence.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(2);
    private static readonly object pendingLock = new();
    /// <summary>
    /// Waiters for control-point responses, keyed by request opcode and guarded by pendingLock.
    /// Entries are added by the console flow and completed from the GATT notification callback.
    /// There is one entry per opcode, so a second request with the same opcode replaces the earlier
    /// waiter.
    /// </summary>
    private static readonly Dictionary<byte, TaskCompletionSource<byte>> pendingResponses = new();
    /// <summary>
    /// Filled from the Fitness Machine Feature and Supported Power Range reads at connect. Null
    /// means the characteristic was absent, unreadable or too short; PickProbePower and the probe
    /// report read these values.
    /// </summary>
    private static bool? powerTargetSupported;
    private static short? supportedMinPower;
    private static short? supportedMaxPower;
    private static ushort? supportedPowerIncrement;
    /// <summary>
    /// Set from --alle in Main; it puts ScanAndConnectAsync into listing mode, where it never
    /// connects.
    /// </summary>
    private static bool listAll;

    /// <summary>
    /// Serializes the cursor moves in UpdateStatusLine, which notification callbacks may call at
    /// the same time.
    /// </summary>
    private static readonly object consoleLock = new();
    /// <summary>
    /// Console rows reserved by SetupStatusLines. They stay -1 until then, or for good when output
    /// is redirected, and UpdateStatusLine then prints plain lines instead.
    /// </summary>
    private static int dataStatusRow = -1;
    private static int controlStatusRow = -1;

    /// <summary>
    /// Display names used by DescribeService, keyed by the 16-bit short form of the service UUID.
    /// </summary>
    private static readonly Dictionary<ushort, string> KnownServiceNames = new()
    {
        [0x1800] = "Generic Access",
        [0x1801] = "Generic Attribute",
        [0x180A] = "Device Information",
        [0x180D] = "Heart Rate",
        [0x180F] = "Battery",
        [0x1816] = "Cycling Speed and Cadence",
        [0x1818] = "Cycling Power",
        [0x1826] = "Fitness Machine (FTMS)"
    };

    /// <summary>
    /// Keys of advertisements already logged in --alle mode. The set grows for the whole run and is
    /// locked because Received callbacks can overlap.
    /// </summary>
    private static readonly HashSet<string> loggedAdvertisements = new();
    /// <summary>
    /// Picked from the service UUID found in the advertisement; Main uses it to choose between
    /// RunFtmsAsync and RunHeartRateAsync.
    /// </summary>
    private enum DeviceKind { FitnessMachine, HeartRate }

    // Tacx-Trainer: FE-C über BLE (dieselben Seiten wie bei ANT+, über GATT)
    private static readonly Guid TacxFecServiceUuid = new("6e40fec1-b5a3-f393-e0a9-e50e24dcca9e");
    /// <summary>
    /// FEC2 delivers ANT frames by notification; FEC3 takes the ANT frames written by
    /// SendTacxPageAsync.
    /// </summary>
    private static readonly Guid TacxFecNotifyUuid = new("6e40fec2-b5a3-f393-e0a9-e50e24dcca9e");
    private static readonly Guid TacxFecWriteUuid = new("6e40fec3-b5a3-f393-e0a9-e50e24dcca9e");
    /// <summary>
    /// Every ANT frame starts with this sync byte, and OnTacxData resynchronises on it.
    /// </summary>
    private const byte AntSync = 0xA4;
    /// <summary>
    /// Message IDs of ANT data messages. Only frames with one of these two IDs and a length byte of
    /// 9 are decoded as 8-byte pages.
    /// </summary>
    private const byte AntBroadcastData = 0x4E;
    private const byte AntAcknowledgedData = 0x4F;
    private const byte AntChannelNumber = 5;
    /// <summary>
    /// FE-C data page numbers, carried in the first of the 8 data bytes.
    /// </summary>
    private const byte FecGeneralFeData = 0x10;
    private const byte FecSpecificTrainerData = 0x19;
    private const byte FecBasicResistance = 0x30;
    private const byte FecTargetPower = 0x31;
    private const byte FecRequestDataPage = 0x46;
    private const byte FecCommandStatus = 0x47;

    /// <summary>
    /// Set and cleared by RunTacxAsync; while it is null, SendTacxPageAsync writes nothing.
    /// </summary>
    private static GattCharacteristic? tacxWriteCharacteristic;
    /// <summary>
    /// Holds bytes received from FEC2 that do not yet form a complete frame; it is only touched
    /// under tacxLock.
    /// </summary>
    private static readonly List<byte> tacxBuffer = new();
    private static readonly object tacxLock = new();
    /// <summary>
    /// Page numbers and message IDs already logged, so unknown pages and non-data messages are each
    /// reported only the first time they appear.
    /// </summary>
    private static readonly HashSet<byte> tacxPagesSeen = new();
    private static readonly HashSet<byte> tacxMessageIdsSeen = new();
    /// <summary>
    /// Counts logged raw frames; only the first six are written out.
    /// </summary>
    private static int tacxFramesLogged;
    /// <summary>
    /// Set only after a control page was written successfully; at exit it triggers sending 0 %
    /// resistance.
    /// </summary>
    private static bool tacxControlSent;
    /// <summary>
    /// Last decoded texts of pages 0x10 and 0x19. Both page handlers redraw the shared data row
    /// from the pair, and the periodic summary logs them.
    /// </summary>
    private static string tacxGeneralText = "-";
    private static string tacxTrainerText = "-";
    /// <summary>
    /// MinValue makes the first decoded data frame log a summary at once.
    /// </summary>
    private static DateTime tacxLastSummary = DateTime.MinValue;

    /// <summary>
    /// Example: 0x1826 formats with x4 as "1826", giving 00001826-0000-1000-8000-00805f9b34fb.
    /// </summary>
    private static Guid MakeUuid(ushort assignedNumber)
    {
        // Bluetooth-Basis-UUID: 00000000-0000-1000-8000-00805f9b34fb, gebildet aus der 16-Bit-Kurzform.
        return new Guid($"0000{assignedNumber:x4}-0000-1000-8000-00805f9b34fb");
    }

    /// <summary>
    /// Options are handled in a fixed order. Help and version exit before anything is connected;
    /// then --alle is stored, the adapter is checked, and --tacx takes precedence over --dienste,
    /// which takes precedence over the default scan. An option's address is the argument right
    /// after it, or null when the option comes last.
    /// </summary>
    private static async Task Main(string[] args)
    {
        ConfigureLogging();

        if (args.Contains("--help") || args.Contains("-h") || args.Contains("-?"))
        {
            ShowHelp();
            return;
        }

        if (args.Contains("--version"))
        {
            Console.WriteLine(GetVersion());
            return;
        }

        listAll = args.Contains("--alle");

        Log.Information("{AppName} Version {Version} (Commit {Commit})", "BleFtmsTester", GetVersion(), "192b56b");

        try
        {
            // Setting Cancel keeps the process alive on Ctrl+C, so loops see running=false and the
            // finally blocks still dispose the device and flush the log.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                running = false;
            };

            // Runs before every mode, so no scan or connection is attempted with an unsuitable or
            // switched-off adapter.
            if (!await CheckBluetoothLeSupportAsync())
            {
                return;
            }

            int tacxIndex = Array.IndexOf(args, "--tacx");
            if (tacxIndex >= 0)
            {
                await RunTacxAsync(tacxIndex + 1 < args.Length ? args[tacxIndex + 1] : null);
                return;
            }

            int servicesIndex = Array.IndexOf(args, "--dienste");
            if (servicesIndex >= 0)
            {
                await ListServicesAsync(servicesIndex + 1 < args.Length ? args[servicesIndex + 1] : null);
                return;
            }

            // Returns a null device when the scan is cancelled or the connection fails; in --alle
            // mode it returns only after Ctrl+C.
            var (device, kind) = await ScanAndConnectAsync();
            if (device is null)
            {
                return;
            }

            try
            {
                if (kind == DeviceKind.FitnessMachine)
                {
                    await RunFtmsAsync(device);
                }
                else
                {
                    await RunHeartRateAsync(device);
                }
            }
            finally
            {
                // Disposing the BluetoothLEDevice releases the connection whether the session ends
                // normally or throws.
                device.Dispose();
            }
        }
        finally
        {
            // Flushes the file sink on every path after ConfigureLogging, including the early
            // returns above.
            Log.CloseAndFlush();
        }
    }

    /// <summary>Prüft, ob der Bluetooth-Adapter BLE-Central unterstützt und das Funkmodul eingeschaltet ist.</summary>
    private static async Task<bool> CheckBluetoothLeSupportAsync()
    {
        // GetDefaultAsync yields null when the machine has no Bluetooth adapter.
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter is null)
        {
            Log.Error("Kein Bluetooth-Adapter gefunden.");
            return false;
        }

        Log.Information("Bluetooth-Adapter: LE-fähig={LowEnergy}, Central-Rolle={Central}, Peripheral-Rolle={Peripheral}",
            adapter.IsLowEnergySupported, adapter.IsCentralRoleSupported, adapter.IsPeripheralRoleSupported);

        // Both LE and the central role are required, because the tool scans and connects as a GATT
        // client; peripheral support is only logged.
        if (!adapter.IsLowEnergySupported || !adapter.IsCentralRoleSupported)
        {
            Log.Error("Dieser Adapter unterstützt keine BLE-Central-Rolle - BleFtmsTester kann damit keine Geräte scannen/verbinden.");
            return false;
        }

        // The radio state is checked only after the capability checks have passed.
        var radio = await adapter.GetRadioAsync();
        Log.Information("Funkzustand: {State}", radio.State);
        if (radio.State != RadioState.On)
        {
            Log.Error("Bluetooth ist ausgeschaltet oder deaktiviert (Zustand: {State}). Bitte einschalten und erneut versuchen.", radio.State);
            return false;
        }

        return true;
    }

    /// <summary>Gibt Service-UUIDs in der lesbaren SIG-Kurzform (0x1826) aus, wenn sie ins Bluetooth-Basisformat passen.</summary>
    private static string FormatUuid(Guid uuid)
    {
        // Guid.ToString gives lowercase text such as 0000180d-0000-1000-8000-00805f9b34fb. With
        // the base suffix present, characters 4 to 7 yield "0x180D"; any other UUID, such as the
        // FE-C service, is returned in full.
        string text = uuid.ToString();
        return text.EndsWith("-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase)
            ? "0x" + text.Substring(4, 4).ToUpperInvariant()
            : text;
    }

    /// <summary>Beschriftet bekannte SIG-Service-Kurzformen ("0x1826") mit lesbaren Namen; unbekannte bleiben unverändert.</summary>
    private static string DescribeService(Guid uuid)
    {
        // Only short forms are parsed. "0x1826" parses to 0x1826, finds its table name and gives
        // "0x1826 (Fitness Machine (FTMS))"; short forms not in the table and full UUIDs come back
        // as FormatUuid produced them.
        string formatted = FormatUuid(uuid);
        return formatted.StartsWith("0x", StringComparison.Ordinal)
            && ushort.TryParse(formatted.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out ushort id)
            && KnownServiceNames.TryGetValue(id, out string? name)
            ? $"{formatted} ({name})"
            : formatted;
    }

    /// <summary>Diagnose: verbindet sich mit einem Gerät (Adresse aus der Liste von --alle) und listet seine Dienste und Merkmale auf.</summary>
    private static async Task ListServicesAsync(string? addressText)
    {
        // ConnectByAddressAsync has already logged why it returned null.
        var device = await ConnectByAddressAsync(addressText, "--dienste");
        if (device is null)
        {
            return;
        }

        try
        {
            Log.Information("Verbunden mit '{Name}'. Lese die Dienste...", device.Name);

            // Uncached forces a fresh read from the device instead of the Windows GATT cache, so
            // the listing shows what the device offers now.
            GattDeviceServicesResult servicesResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            if (servicesResult.Status != GattCommunicationStatus.Success)
            {
                Log.Error("Dienste konnten nicht gelesen werden ({Status}).", servicesResult.Status);
                return;
            }

            bool hasFitnessMachine = false;
            foreach (var gattService in servicesResult.Services)
            {
                // Tracked across the loop for the closing summary line.
                hasFitnessMachine |= gattService.Uuid == FitnessMachineServiceUuid;
                Log.Information("Dienst {Service}", DescribeService(gattService.Uuid));
                GattCharacteristicsResult characteristicsResult = await gattService.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                if (characteristicsResult.Status != GattCommunicationStatus.Success)
                {
                    Log.Warning("  Merkmale nicht lesbar ({Status})", characteristicsResult.Status);
                    // A service whose characteristics cannot be read is still listed, and the loop
                    // moves on to the next one.
                    continue;
                }
                foreach (var characteristic in characteristicsResult.Characteristics)
                {
                    Log.Information("  Merkmal {Characteristic}  Eigenschaften: {Properties}",
                        FormatUuid(characteristic.Uuid), characteristic.CharacteristicProperties);
                }
            }

            Log.Information("{Count} Dienste. FTMS (0x1826): {Result}.", servicesResult.Services.Count,
                hasFitnessMachine ? "vorhanden" : "nicht vorhanden");
        }
        finally
        {
            // Disposed on every path after a successful connect, including the early return on a
            // failed service read.
            device.Dispose();
        }
    }

    /// <summary>Verbindet sich mit einem Gerät anhand seiner Bluetooth-Adresse, wie sie im Log von --alle steht.</summary>
    private static async Task<BluetoothLEDevice?> ConnectByAddressAsync(string? addressText, string option)
    {
        // Colons and dashes are stripped, so separated forms parse the same as the plain hex
        // printed by --alle; a missing argument becomes an empty string and fails below.
        string normalized = (addressText ?? "").Replace(":", "").Replace("-", "").Trim();

        // Parsed as hex into the address value that advertisements report; non-hex or empty text
        // ends here with a usage message.
        if (!ulong.TryParse(normalized, System.Globalization.NumberStyles.HexNumber, null, out ulong address) || normalized.Length == 0)
        {
            Log.Error("{Option} braucht die Adresse des Geräts, zum Beispiel {Option} DEA636F33D3B (sie steht im Log von --alle).", option, option);
            return null;
        }

        Log.Information("Suche das Advertisement von {Address:X} (bis zu 20 Sekunden)... Strg+C zum Abbrechen.", address);

        // Vor dem Verbinden wird auf ein Advertisement gewartet, damit der Adresstyp des Geräts bekannt ist.
        var seen = new TaskCompletionSource<BluetoothAddressType>();
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        // Only the first advertisement from this address counts; TrySetResult ignores later ones.
        watcher.Received += (_, args) =>
        {
            if (args.BluetoothAddress == address)
            {
                seen.TrySetResult(args.BluetoothAddressType);
            }
        };

        BluetoothAddressType addressType;
        try
        {
            watcher.Start();
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            // Polls every 200 ms so that Ctrl+C or the 20-second deadline can end the wait; the
            // watcher keeps scanning until the finally block.
            while (running && !seen.Task.IsCompleted && DateTime.UtcNow < deadline)
            {
                await Task.Delay(200);
            }

            if (!seen.Task.IsCompleted)
            {
                // running tells a user abort apart from a timeout in the message.
                Log.Error(running ? "Das Gerät wurde nicht gesehen. Sendet es, ist es eingeschaltet, in Reichweite und mit keinem anderen Gerät verbunden?"
                                  : "Abgebrochen.");
                return null;
            }

            // Reading Result does not block here, because the task is already complete.
            addressType = seen.Task.Result;
        }
        finally
        {
            // Stopped on every exit from the wait, before any connection attempt.
            watcher.Stop();
        }

        Log.Information("Advertisement gesehen (Adresstyp {Type}), verbinde...", addressType);

        // Passes the address type learned from the advertisement, whereas ScanAndConnectAsync
        // connects by address alone.
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, addressType);

        if (device is null)
        {
            Log.Error("Verbindung fehlgeschlagen (FromBluetoothAddressAsync lieferte null).");
            return null;
        }

        return device;
    }

    /// <summary>Diagnose: merkt jede BLE-Anzeige in Reichweite (Name, angebotene Dienste, Hersteller-ID).</summary>
    private static void LogAdvertisement(BluetoothLEAdvertisementReceivedEventArgs args)
    {
        string name = string.IsNullOrEmpty(args.Advertisement.LocalName) ? "(ohne Namen)" : args.Advertisement.LocalName;
        string services = string.Join(", ", args.Advertisement.ServiceUuids.Select(FormatUuid));
        string manufacturers = string.Join(", ", args.Advertisement.ManufacturerData.Select(m => "0x" + m.CompanyId.ToString("X4")));

        // Das Betriebssystem meldet ein Gerät oft mehrfach pro Sekunde; jede Kombination wird nur einmal geloggt.
        string key = args.BluetoothAddress.ToString("X") + "|" + name + "|" + services + "|" + manufacturers;
        // Add checks and records the key in one step under the lock, so two overlapping callbacks
        // for the same combination cannot both log it.
        lock (loggedAdvertisements)
        {
            if (!loggedAdvertisements.Add(key))
            {
                return;
            }
        }

        // RSSI and advertisement type are not part of the key, so a change in them alone produces
        // no new line.
        Log.Information("BLE {Address:X} '{Name}' RSSI {Rssi} Typ {Type} Services [{Uuids}] Hersteller [{Manufacturers}]",
            args.BluetoothAddress, name, args.RawSignalStrengthInDBm, args.AdvertisementType, services, manufacturers);
    }

    /// <summary>Sucht - bei --alle - alle Geräte in Reichweite, sonst nach einem Gerät mit FTMS- oder Heart-Rate-Dienst.</summary>
    private static async Task<(BluetoothLEDevice? Device, DeviceKind Kind)> ScanAndConnectAsync()
    {
        if (listAll)
        {
            Log.Information("Diagnose: Liste alle BLE-Geräte in Reichweite auf (kein Verbinden). Strg+C zum Abbrechen.");
        }
        else
        {
            Log.Information("Suche nach FTMS- (0x1826) oder Pulsmesser-Geräten (0x180D)... Strg+C zum Abbrechen.");
        }

        // Active scanning also receives scan-response data, which can carry the name or service
        // UUIDs checked below.
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };

        // Completed by the first matching advertisement, or cancelled by WaitForStopAsync on
        // Ctrl+C; in --alle mode it can only be cancelled.
        var found = new TaskCompletionSource<(ulong Address, DeviceKind Kind)>();
        watcher.Received += (_, args) =>
        {
            if (listAll)
            {
                LogAdvertisement(args);
                return;
            }

            // FTMS is checked first, so a device advertising both services is treated as a fitness
            // machine.
            DeviceKind? kind = args.Advertisement.ServiceUuids.Contains(FitnessMachineServiceUuid) ? DeviceKind.FitnessMachine
                : args.Advertisement.ServiceUuids.Contains(HeartRateServiceUuid) ? DeviceKind.HeartRate
                : null;

            if (kind is null)
            {
                return;
            }

            string name = string.IsNullOrEmpty(args.Advertisement.LocalName) ? "(ohne Namen)" : args.Advertisement.LocalName;
            string kindName = kind == DeviceKind.FitnessMachine ? "FTMS" : "Pulsmesser";
            Log.Information("{Kind}-Gerät gefunden: {Name} (Adresse {Address:X}, RSSI {Rssi})", kindName, name, args.BluetoothAddress, args.RawSignalStrengthInDBm);
            // TrySetResult lets the first match win; later advertisements, even from other
            // devices, are ignored while the watcher is being stopped.
            found.TrySetResult((args.BluetoothAddress, kind.Value));
        };

        // Turns the polled running flag into an awaitable outcome. On Ctrl+C it cancels found,
        // which makes the await below throw TaskCanceledException.
        async Task WaitForStopAsync()
        {
            while (running && !found.Task.IsCompleted)
            {
                await Task.Delay(200);
            }
            if (!running)
            {
                found.TrySetCanceled();
            }
        }

        (ulong Address, DeviceKind Kind) result;
        try
        {
            watcher.Start();
            // Started without awaiting; it ends by itself once found completes.
            _ = Task.Run(WaitForStopAsync);
            result = await found.Task;
        }
        catch (TaskCanceledException)
        {
            Log.Information("Suche abgebrochen.");
            // The kind is irrelevant when the device is null, because Main returns before reading
            // it.
            return (null, DeviceKind.FitnessMachine);
        }
        finally
        {
            watcher.Stop();
        }

        Log.Information("Verbinde...");
        // Connects by address only, without an address type.
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(result.Address);

        if (device is null)
        {
            Log.Error("Verbindung fehlgeschlagen (FromBluetoothAddressAsync lieferte null - Gerät evtl. außer Reichweite oder Zugriff verweigert).");
            return (null, DeviceKind.FitnessMachine);
        }

        Log.Information("Verbunden mit {Name}.", device.Name);
        return (device, result.Kind);
    }

    /// <summary>
    /// Reads the capability characteristics first so the probes have power-range data, then
    /// subscribes and requests control, and finally runs the command loop until 'q', end of input
    /// or Ctrl+C.
    /// </summary>
    private static async Task RunFtmsAsync(BluetoothLEDevice device)
    {
        var servicesResult = await device.GetGattServicesForUuidAsync(FitnessMachineServiceUuid, BluetoothCacheMode.Uncached);
        if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
        {
            Log.Error("FTMS-Service nicht gefunden ({Status}).", servicesResult.Status);
            return;
        }

        // Only the first instance of the service is used.
        var service = servicesResult.Services[0];
        await LogFitnessMachineFeatureAsync(service);
        await LogSupportedPowerRangeAsync(service);

        var indoorBikeDataCharacteristic = await GetCharacteristicAsync(service, IndoorBikeDataUuid, "Indoor Bike Data");
        if (indoorBikeDataCharacteristic is not null)
        {
            // The handler is attached before the CCCD write, so a notification that arrives right
            // after subscribing is not missed.
            indoorBikeDataCharacteristic.ValueChanged += (_, args) => OnIndoorBikeData(args.CharacteristicValue);
            await SubscribeAsync(indoorBikeDataCharacteristic,
                GattClientCharacteristicConfigurationDescriptorValue.Notify, "Indoor Bike Data");
        }

        controlPointCharacteristic = await GetCharacteristicAsync(service, FitnessMachineControlPointUuid, "Control Point");
        if (controlPointCharacteristic is not null)
        {
            controlPointCharacteristic.ValueChanged += (_, args) => OnControlPointResponse(args.CharacteristicValue);
            // The control point answers by indication, so Indicate is written here instead of
            // Notify.
            await SubscribeAsync(controlPointCharacteristic,
                GattClientCharacteristicConfigurationDescriptorValue.Indicate, "Control Point");

            // Request Control is sent once at connect and its result is only logged; later
            // commands are sent whether or not it succeeded.
            ControlResult requestResult = await SendAndAwaitAsync(new byte[] { OpRequestControl }, "Request Control");
            Log.Information("Request Control: {Outcome}", DescribeOutcome(requestResult));
        }

        Console.WriteLine();
        Console.WriteLine("Verbunden. Eingabe: Zahl = Zielleistung (W) senden, 'start' = Start/Resume,");
        Console.WriteLine("'stop' = Stop, 'pause' = Pause, 'probe' = Handshake prüfen, 'probe recovery' = Control-");
        Console.WriteLine("Verlust prüfen (stoppt die Sitzung!), 'q' = Beenden.");
        // Reserves the status rows below the help text; values that arrive before this point are
        // printed with Console.WriteLine.
        SetupStatusLines();

        while (running)
        {
            Console.Write("> ");
            // ReadLine runs on a pool thread so this flow awaits instead of blocking, but running
            // is only checked again once a line or end of input arrives.
            string? line = await Task.Run(Console.ReadLine);
            if (line is null)
            {
                // null means standard input has ended, for example when it is closed or
                // redirected.
                break;
            }

            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.Equals("q", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (line.Equals("start", StringComparison.OrdinalIgnoreCase))
            {
                // These commands write without waiting; the device's answer appears in the control
                // status row through OnControlPointResponse.
                await SendControlCommandAsync([OpStartOrResume], "Start/Resume");
            }
            else if (line.Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                await SendControlCommandAsync([OpStopOrPause, StopParam], "Stop");
            }
            else if (line.Equals("pause", StringComparison.OrdinalIgnoreCase))
            {
                await SendControlCommandAsync([OpStopOrPause, PauseParam], "Pause");
            }
            else if (line.Equals("probe", StringComparison.OrdinalIgnoreCase))
            {
                await RunProbeAsync(device.Name);
            }
            else if (line.Equals("probe recovery", StringComparison.OrdinalIgnoreCase))
            {
                // The whole trimmed line is compared, so "probe recovery" must be typed with
                // exactly one space.
                await RunProbeRecoveryAsync(device.Name);
            }
            else if (short.TryParse(line, out short watts))
            {
                // short.TryParse accepts -32768 to 32767, so negative values are sent as well;
                // "150" becomes the payload 05 96 00.
                await SendControlCommandAsync(SetTargetPowerPayload(watts), $"Set Target Power {watts} W");
            }
            else
            {
                Console.WriteLine("Ungültige Eingabe. Zahl (Watt), 'start', 'stop', 'pause', 'probe', 'probe recovery' oder 'q'.");
            }
        }

        Log.Information("Beende...");
    }

    /// <summary>
    /// Same flow as RunFtmsAsync, but with one notified characteristic and no commands to send.
    /// </summary>
    private static async Task RunHeartRateAsync(BluetoothLEDevice device)
    {
        var servicesResult = await device.GetGattServicesForUuidAsync(HeartRateServiceUuid, BluetoothCacheMode.Uncached);
        if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
        {
            Log.Error("Heart-Rate-Service nicht gefunden ({Status}).", servicesResult.Status);
            return;
        }

        var service = servicesResult.Services[0];
        var characteristic = await GetCharacteristicAsync(service, HeartRateMeasurementUuid, "Heart Rate Measurement");
        if (characteristic is not null)
        {
            characteristic.ValueChanged += (_, args) => OnHeartRateData(args.CharacteristicValue);
            await SubscribeAsync(characteristic, GattClientCharacteristicConfigurationDescriptorValue.Notify, "Heart Rate Measurement");
        }

        Console.WriteLine();
        Console.WriteLine("Verbunden. 'q' = Beenden.");
        SetupStatusLines();

        // Values arrive through OnHeartRateData; the loop only waits for 'q' or end of input.
        while (running)
        {
            Console.Write("> ");
            string? line = await Task.Run(Console.ReadLine);
            if (line is null || line.Trim().Equals("q", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }

        Log.Information("Beende...");
    }

    /// <summary>
    /// Stores the current cursor row for data and the next row for control-point messages, then
    /// leaves an empty row before the prompt. When output is redirected nothing is reserved and
    /// both rows stay -1.
    /// </summary>
    private static void SetupStatusLines()
    {
        if (Console.IsOutputRedirected)
        {
            return;
        }

        dataStatusRow = Console.CursorTop;
        Console.WriteLine();
        controlStatusRow = Console.CursorTop;
        Console.WriteLine();
        Console.WriteLine();
    }

    /// <summary>
    /// Updates come from notification callbacks while the user types at the prompt. Under
    /// consoleLock the cursor is saved, moved to the reserved row and then restored, so the input
    /// position is kept.
    /// </summary>
    private static void UpdateStatusLine(int row, string text)
    {
        if (row < 0)
        {
            Console.WriteLine(text);
            return;
        }

        lock (consoleLock)
        {
            int left = Console.CursorLeft;
            int top = Console.CursorTop;
            // Writing one column less than the window width avoids wrapping onto the next row; the
            // text is cut or padded so the previous line is fully overwritten.
            int width = Math.Max(Console.WindowWidth - 1, 0);

            Console.SetCursorPosition(0, row);
            Console.Write(text.Length > width ? text[..width] : text.PadRight(width));
            Console.SetCursorPosition(left, top);
        }
    }

    /// <summary>
    /// Returns the first matching characteristic, or logs a warning and returns null when the
    /// lookup fails or finds none; callers treat null as "not offered".
    /// </summary>
    private static async Task<GattCharacteristic?> GetCharacteristicAsync(GattDeviceService service, Guid uuid, string label)
    {
        var result = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
        {
            Log.Warning("{Label}-Characteristic nicht gefunden ({Status}).", label, result.Status);
            return null;
        }
        return result.Characteristics[0];
    }

    /// <summary>
    /// Set Target Power takes a signed 16-bit watt value in little-endian order: 250 W gives 05 FA
    /// 00, and -1 gives 05 FF FF.
    /// </summary>
    private static byte[] SetTargetPowerPayload(short watts) =>
        new byte[] { OpSetTargetPower, (byte)(watts & 0xFF), (byte)((watts >> 8) & 0xFF) };

    // Niedrige Test-Zielleistung (mindestens 50 W), angepasst an die Supported Power Range.
    private static short PickProbePower()
    {
        // Without a known range it returns 50 W. Otherwise it starts at max(min, 50), rounds up
        // onto the grid min + k·increment and clamps to max. With min=25 and increment=10, 50
        // becomes 25 + ceil(2.5)·10 = 55 W; with max=40 the result is 40; with min=120 the value
        // stays 120.
        if (supportedMinPower is not { } min)
        {
            return 50;
        }
        int value = Math.Max((int)min, 50);
        if (supportedPowerIncrement is { } increment && increment > 0 && value > min)
        {
            value = min + (int)Math.Ceiling((value - min) / (double)increment) * increment;
        }
        if (supportedMaxPower is { } max && value > max)
        {
            value = max;
        }
        return (short)value;
    }

    /// <summary>
    /// Returns true only if the trimmed answer equals yes, ignoring case. With yes = "" a bare
    /// Enter confirms and any other text declines; end of input always declines.
    /// </summary>
    private static async Task<bool> ConfirmAsync(string question, string yes)
    {
        Console.WriteLine(question);
        Console.Write("> ");
        string? answer = await Task.Run(Console.ReadLine);
        return answer is not null && answer.Trim().Equals(yes, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder repeats the path built in ConfigureLogging, so the pointer in the report is right
    /// only while both stay the same.
    /// </summary>
    private static void PrintReport(string title, IEnumerable<string> lines)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BleFtmsTester", "logs");
        Log.Information("===== {Title} (bitte diesen Block oder die Logdatei weitergeben) =====", title);
        foreach (string line in lines)
        {
            Log.Information("{Line}", line);
        }
        Log.Information("===== Ende {Title}. Logdatei: {Directory} =====", title, folder);
    }

    /// <summary>
    /// Sends Request Control and Start/Resume without asking, each awaiting its response, then asks
    /// before the one command that changes resistance. All outcomes, plus the capability data read
    /// at connect, go into one logged report.
    /// </summary>
    private static async Task RunProbeAsync(string deviceName)
    {
        if (controlPointCharacteristic is null)
        {
            Console.WriteLine("Control Point nicht verfügbar - Gerät unterstützt keine Steuerung, nichts zu prüfen.");
            return;
        }

        var report = new List<string>
        {
            "Gerät: " + deviceName,
            "Power Target Setting (0x2ACC): " + (powerTargetSupported is { } supported ? (supported ? "JA" : "NEIN") : "unbekannt (0x2ACC nicht angeboten oder nicht lesbar)"),
            supportedMinPower is { } min
                ? $"Supported Power Range (0x2AD8): Min={min} W, Max={supportedMaxPower} W, Increment={supportedPowerIncrement} W"
                : "Supported Power Range (0x2AD8): nicht angeboten",
        };

        report.Add("Request Control: " + DescribeOutcome(await SendAndAwaitAsync(new byte[] { OpRequestControl }, "Probe: Request Control")));
        report.Add("Start/Resume: " + DescribeOutcome(await SendAndAwaitAsync(new byte[] { OpStartOrResume }, "Probe: Start/Resume")));

        short watts = PickProbePower();
        // The empty expected answer makes a bare Enter mean "send".
        if (await ConfirmAsync($"Als Nächstes wird kurz eine Zielleistung von {watts} W gesendet (verändert den Widerstand am Gerät). Enter = senden, 'n' = überspringen:", ""))
        {
            report.Add($"Set Target Power {watts} W: " + DescribeOutcome(await SendAndAwaitAsync(SetTargetPowerPayload(watts), $"Probe: Set Target Power {watts} W")));
        }
        else
        {
            report.Add($"Set Target Power {watts} W: übersprungen");
        }

        PrintReport("Handshake-Probe", report);
    }

    /// <summary>
    /// Drives the device through control, stop and recovery steps and derives a verdict on what
    /// regains control after a stop. It asks for confirmation first, because the stop ends the
    /// session on the device.
    /// </summary>
    private static async Task RunProbeRecoveryAsync(string deviceName)
    {
        if (controlPointCharacteristic is null)
        {
            Console.WriteLine("Control Point nicht verfügbar - Gerät unterstützt keine Steuerung, nichts zu prüfen.");
            return;
        }

        if (!await ConfirmAsync("ACHTUNG: 'probe recovery' stoppt die Sitzung am Gerät und sendet danach mehrfach kurz eine niedrige Zielleistung.\n"
            + "Das Gerät muss danach eventuell neu gestartet oder neu angemeldet werden. Fortfahren? (j = ja, sonst Abbruch):", "j"))
        {
            Console.WriteLine("Abgebrochen.");
            return;
        }

        short watts = PickProbePower();
        var report = new List<string>
        {
            "Gerät: " + deviceName,
            $"Test-Zielleistung: {watts} W"
        };

        // Each step awaits the response through SendAndAwaitAsync, adds the outcome to the report
        // and pauses 500 ms before the next write.
        async Task<ControlResult> ProbeStepAsync(string label, byte[] payload)
        {
            ControlResult result = await SendAndAwaitAsync(payload, "Probe recovery: " + label);
            report.Add(label + ": " + DescribeOutcome(result));
            await Task.Delay(500);
            return result;
        }

        // Baseline: the full handshake plus a power target; it must succeed for the later steps to
        // mean anything.
        await ProbeStepAsync("Ausgangslage: Request Control", new byte[] { OpRequestControl });
        await ProbeStepAsync("Ausgangslage: Start/Resume", [OpStartOrResume]);
        var baseline = await ProbeStepAsync("Ausgangslage: Set Target Power", SetTargetPowerPayload(watts));

        // The power write right after Stop, without a new Request Control, shows whether the stop
        // made the device drop control.
        await ProbeStepAsync("Stop", [OpStopOrPause, StopParam]);
        var afterStop = await ProbeStepAsync("Set Target Power nach Stop (ohne Request Control)", SetTargetPowerPayload(watts));

        await ProbeStepAsync("Request Control", [OpRequestControl]);
        var afterRequest = await ProbeStepAsync("Set Target Power nach Request Control allein", SetTargetPowerPayload(watts));

        ControlResult? afterBoth = null;
        // 0x01 is the Success result code. Start/Resume is tried only if Request Control alone was
        // not enough, so afterBoth stays null otherwise.
        if (afterRequest.Result != 0x01)
        {
            await ProbeStepAsync("Start/Resume", new byte[] { OpStartOrResume });
            afterBoth = await ProbeStepAsync("Set Target Power nach Request Control + Start/Resume", SetTargetPowerPayload(watts));
        }

        // The verdict takes the first matching case in this order. A null Result (no answer)
        // counts as "not accepted" in every comparison.
        if (baseline.Result != 0x01)
        {
            report.Add("Fazit: Schon in der Ausgangslage wurde Set Target Power nicht angenommen - Test nicht aussagekräftig.");
        }
        else if (afterStop.Result == 0x01)
        {
            report.Add("Fazit: Nach Stop wurde Set Target Power weiterhin angenommen - Control geht bei diesem Gerät durch Stop nicht verloren (Test nicht aussagekräftig).");
        }
        else if (afterRequest.Result == 0x01)
        {
            report.Add("Fazit: Nach Control-Verlust genügt Request Control allein.");
        }
        else if (afterBoth?.Result == 0x01)
        {
            report.Add("Fazit: Nach Control-Verlust sind Request Control UND Start/Resume nötig.");
        }
        else
        {
            report.Add("Fazit: Auch mit Request Control + Start/Resume wurde Set Target Power nicht angenommen (Antworten siehe oben).");
        }

        PrintReport("Recovery-Probe", report);
    }

    /// <summary>
    /// A failed CCCD write is only logged; the caller carries on and simply receives no values.
    /// </summary>
    private static async Task SubscribeAsync(GattCharacteristic characteristic, GattClientCharacteristicConfigurationDescriptorValue value, string label)
    {
        var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(value);
        if (status != GattCommunicationStatus.Success)
        {
            Log.Warning("Abonnieren von {Label} fehlgeschlagen ({Status}).", label, status);
        }
        else
        {
            Log.Information("{Label} abonniert ({Mode}).", label, value);
        }
    }

    /// <summary>Zustand der letzten Control-Point-Anfrage. Result ist null, wenn keine Antwort kam.</summary>
    private readonly record struct ControlResult(GattCommunicationStatus? WriteStatus, byte? Result, long Milliseconds);

    /// <summary>
    /// Writes with response, so the returned status is the GATT write acknowledgement, not the
    /// control-point result code, which arrives separately as an indication. Returns null when
    /// there is no control point.
    /// </summary>
    private static async Task<GattCommunicationStatus?> SendControlCommandAsync(byte[] payload, string label)
    {
        if (controlPointCharacteristic is null)
        {
            Console.WriteLine("Control Point nicht verfügbar - Gerät unterstützt keine Steuerung.");
            return null;
        }

        using var writer = new DataWriter();
        writer.WriteBytes(payload);
        var status = await controlPointCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);

        Log.Information("Control-Point-Kommando gesendet: {Label} ({Hex}) -> {Status}", label, ToHex(payload), status);
        return status;
    }

    /// <summary>Sendet eine Control-Point-Anfrage und wartet auf die passende Antwort (Response Code + Request Op Code).</summary>
    private static async Task<ControlResult> SendAndAwaitAsync(byte[] payload, string label)
    {
        // The first payload byte is the request opcode, which the response echoes at index 1; the
        // payload must therefore not be empty.
        byte opcode = payload[0];
        // RunContinuationsAsynchronously stops the awaiting code from running inline inside
        // OnControlPointResponse while that method holds pendingLock.
        var completion = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The waiter is registered before the write, because the indication can arrive before
        // WriteValueAsync returns.
        lock (pendingLock)
        {
            pendingResponses[opcode] = completion;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var status = await SendControlCommandAsync(payload, label);
        byte? result = null;
        // The wait starts only after a successful write; a failed or impossible write returns at
        // once with Result null.
        if (status == GattCommunicationStatus.Success)
        {
            var completed = await Task.WhenAny(completion.Task, Task.Delay(ResponseTimeout));
            if (completed == completion.Task)
            {
                result = completion.Task.Result;
            }
        }

        // Removed whether or not an answer came, so a late indication finds no waiter and is only
        // displayed.
        lock (pendingLock)
        {
            pendingResponses.Remove(opcode);
        }

        // Milliseconds covers the write plus the wait, so a silent device reports roughly 2000.
        return new ControlResult(status, result, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// FTMS control-point result codes; any other value is shown in decimal.
    /// </summary>
    private static string ResultName(byte result) => result switch
    {
        0x01 => "Success",
        0x02 => "Op Code Not Supported",
        0x03 => "Invalid Parameter",
        0x04 => "Operation Failed",
        0x05 => "Control Not Permitted",
        _ => $"Unbekannt ({result})"
    };

    /// <summary>
    /// Checks run from "nothing sent" through write failure and timeout to the device's answer, so
    /// the text names the first stage that went wrong.
    /// </summary>
    private static string DescribeOutcome(ControlResult r)
    {
        if (r.WriteStatus is null)
        {
            return "kein Control Point";
        }
        if (r.WriteStatus != GattCommunicationStatus.Success)
        {
            return $"Schreiben fehlgeschlagen ({r.WriteStatus})";
        }
        if (r.Result is not { } result)
        {
            return $"KEINE ANTWORT innerhalb von {ResponseTimeout.TotalSeconds:0} s (Stille)";
        }
        return result == 0x01
            ? $"Success (nach {r.Milliseconds} ms)"
            : $"Ablehnung: {ResultName(result)} (0x{result:X2}, nach {r.Milliseconds} ms)";
    }

    /// <summary>
    /// Reads the feature characteristic once at connect; only the power-target bit is kept, and
    /// everything else is only logged.
    /// </summary>
    private static async Task LogFitnessMachineFeatureAsync(GattDeviceService service)
    {
        var characteristic = await GetCharacteristicAsync(service, FitnessMachineFeatureUuid, "Fitness Machine Feature");
        if (characteristic is null)
        {
            return;
        }

        var readResult = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (readResult.Status != GattCommunicationStatus.Success)
        {
            Log.Warning("Lesen von Fitness Machine Feature fehlgeschlagen ({Status}).", readResult.Status);
            return;
        }

        byte[] data = ToArray(readResult.Value);
        Log.Information("Fitness Machine Feature: {Hex}", ToHex(data));

        // The value holds two 32-bit little-endian fields, machine features first and
        // target-setting features second. Shorter data leaves powerTargetSupported null.
        if (data.Length < 8)
        {
            Log.Warning("Fitness Machine Feature: unerwartete Länge ({Length} Bytes, erwartet 8).", data.Length);
            return;
        }

        uint fitnessMachineFeatures = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4));
        uint targetSettingFeatures = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4, 4));

        // Bit 3 of the target-setting field marks support for power targets.
        powerTargetSupported = (targetSettingFeatures & 0x0008) != 0;

        var targetFlags = new[] { "Speed", "Inclination", "Resistance", "Power", "Heart Rate", "Expended Energy",
            "Steps", "Strides", "Distance", "Training Time", "Two HR Zones", "Three HR Zones", "Five HR Zones",
            "Indoor Bike Simulation", "Wheel Circumference", "Spin Down", "Cadence" };
        // The array index is the bit number, so a target-setting value of 0x0000000C lists
        // "Resistance, Power"; bits above 16 have no name here.
        string supported = string.Join(", ", targetFlags.Where((_, bit) => (targetSettingFeatures & (1 << bit)) != 0));

        Log.Information("Fitness Machine Feature: Machine=0x{Machine:X8}, TargetSetting=0x{Target:X8} ({Supported}) - Power Target Setting: {Power}.",
            fitnessMachineFeatures, targetSettingFeatures, supported.Length == 0 ? "keine" : supported, powerTargetSupported == true ? "JA" : "NEIN");
    }

    /// <summary>
    /// Looks the characteristic up directly instead of through GetCharacteristicAsync, so its
    /// absence is logged as information rather than as a warning.
    /// </summary>
    private static async Task LogSupportedPowerRangeAsync(GattDeviceService service)
    {
        var result = await service.GetCharacteristicsForUuidAsync(SupportedPowerRangeUuid, BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
        {
            Log.Information("Supported Power Range (0x2AD8): vom Gerät nicht angeboten.");
            return;
        }

        var readResult = await result.Characteristics[0].ReadValueAsync(BluetoothCacheMode.Uncached);
        if (readResult.Status != GattCommunicationStatus.Success)
        {
            Log.Warning("Lesen von Supported Power Range fehlgeschlagen ({Status}).", readResult.Status);
            return;
        }

        byte[] data = ToArray(readResult.Value);
        var reader = DataReader.FromBuffer(readResult.Value);
        reader.ByteOrder = ByteOrder.LittleEndian;

        // Expects a sint16 minimum, a sint16 maximum and a uint16 increment, little-endian in six
        // bytes; 19 00 E8 03 05 00 gives 25 W, 1000 W and 5 W.
        if (reader.UnconsumedBufferLength < 6)
        {
            Log.Warning("Supported Power Range: unerwartete Länge ({Hex})", ToHex(data));
            return;
        }

        short min = reader.ReadInt16();
        short max = reader.ReadInt16();
        ushort increment = reader.ReadUInt16();

        // Stored only after a complete read, so a short value leaves all three null.
        supportedMinPower = min;
        supportedMaxPower = max;
        supportedPowerIncrement = increment;

        Log.Information("Supported Power Range: Min={Min} W, Max={Max} W, Increment={Increment} W ({Hex})", min, max, increment, ToHex(data));
    }

    /// <summary>
    /// Runs in the notification callback for each Indoor Bike Data packet, decodes it and redraws
    /// the data status row.
    /// </summary>
    private static void OnIndoorBikeData(IBuffer buffer)
    {
        var data = ToArray(buffer);
        var reader = DataReader.FromBuffer(buffer);
        reader.ByteOrder = ByteOrder.LittleEndian;

        try
        {
            // The flags say which fields follow, in a fixed order. Each field is read only if its
            // flag is set and enough bytes remain, otherwise it shows "-". Reordering these reads
            // would shift every later field.
            ushort flags = reader.ReadUInt16();

            // Speed uses the inverted sense: it is present when bit 0 is clear. Speeds are in 0.01
            // km/h, so 2500 reads as 25.00 km/h; cadences are in 0.5 rpm, so 180 reads as 90.0
            // rpm.
            string speed = (flags & 0x0001) == 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadUInt16() * 0.01:F2} km/h" : "-";
            string avgSpeed = (flags & 0x0002) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadUInt16() * 0.01:F2} km/h" : "-";
            string cadence = (flags & 0x0004) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadUInt16() * 0.5:F1} rpm" : "-";
            string avgCadence = (flags & 0x0008) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadUInt16() * 0.5:F1} rpm" : "-";

            string distance = "-";
            // Distance is an unsigned 24-bit little-endian value: 10 27 00 gives 10000 m.
            if ((flags & 0x0010) != 0 && reader.UnconsumedBufferLength >= 3)
            {
                uint value = reader.ReadByte();
                value |= (uint)reader.ReadByte() << 8;
                value |= (uint)reader.ReadByte() << 16;
                distance = $"{value} m";
            }

            string resistance = (flags & 0x0020) != 0 && reader.UnconsumedBufferLength >= 2 ? reader.ReadInt16().ToString() : "-";
            string power = (flags & 0x0040) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadInt16()} W" : "-";
            string avgPower = (flags & 0x0080) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadInt16()} W" : "-";

            string energy = "-";
            // Energy is a 2-byte total, a 2-byte per-hour value and a 1-byte per-minute value,
            // read only as one block of five bytes.
            if ((flags & 0x0100) != 0 && reader.UnconsumedBufferLength >= 5)
            {
                ushort total = reader.ReadUInt16();
                ushort perHour = reader.ReadUInt16();
                byte perMinute = reader.ReadByte();
                energy = $"{total} kcal (∅ {perHour}/h, {perMinute}/min)";
            }

            string heartRate = (flags & 0x0200) != 0 && reader.UnconsumedBufferLength >= 1 ? $"{reader.ReadByte()} bpm" : "-";
            // MET is in tenths, so 45 shows as 4.5.
            string met = (flags & 0x0400) != 0 && reader.UnconsumedBufferLength >= 1 ? (reader.ReadByte() * 0.1).ToString("F1") : "-";
            string elapsedTime = (flags & 0x0800) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadUInt16()} s" : "-";
            string remainingTime = (flags & 0x1000) != 0 && reader.UnconsumedBufferLength >= 2 ? $"{reader.ReadUInt16()} s" : "-";

            UpdateStatusLine(dataStatusRow,
                $"[Indoor Bike Data] Speed={speed,10} Cadence={cadence,8} Power={power,7} AvgPower={avgPower,7} " +
                $"Resistance={resistance,5} HR={heartRate,6} Distance={distance,7} Energy={energy,-24} " +
                $"Elapsed={elapsedTime,5} Remaining={remainingTime,5} AvgSpeed={avgSpeed} AvgCadence={avgCadence} MET={met}  ({ToHex(data)})");
        }
        catch (Exception ex)
        {
            // Reads past the end, such as a one-byte payload failing on the flags, land here; the
            // raw bytes are logged and the row is not updated.
            Log.Warning(ex, "Fehler beim Dekodieren von Indoor Bike Data. Rohdaten: {Hex}", ToHex(data));
        }
    }

    /// <summary>
    /// Handles every control-point indication, whether or not a waiter exists: it displays the
    /// answer, logs it, then completes a matching waiter.
    /// </summary>
    private static void OnControlPointResponse(IBuffer buffer)
    {
        byte[] data = ToArray(buffer);

        // A valid response is at least three bytes starting with 0x80; anything else is shown raw
        // and completes no waiter.
        if (data.Length < 3 || data[0] != OpResponseCode)
        {
            UpdateStatusLine(controlStatusRow, "[Control Point] Unerwartete Antwort: " + ToHex(data));
            return;
        }

        string resultName = ResultName(data[2]);

        UpdateStatusLine(controlStatusRow, $"[Control Point] Antwort auf Opcode 0x{data[1]:X2}: {resultName}  ({ToHex(data)})");
        Log.Information("Control-Point-Antwort: Opcode 0x{Opcode:X2} -> {Result} ({Hex})", data[1], resultName, ToHex(data));

        // Remove and set happen together under the lock, so each waiter is completed at most once;
        // an opcode without a waiter is only displayed.
        lock (pendingLock)
        {
            if (pendingResponses.Remove(data[1], out var completion))
            {
                completion.TrySetResult(data[2]);
            }
        }
    }

    // --- Tacx-Trainer über FE-C (BLE) ---

    /// <summary>Prüfsumme eines ANT-Rahmens: XOR aller Bytes vor dem Prüfbyte.</summary>
    private static byte Xor(byte[] data, int count)
    {
        // BuildAntFrame passes 12 so the checksum covers every byte before it; HandleTacxFrame
        // passes the frame length minus one to check the received checksum.
        byte result = 0;
        for (int i = 0; i < count; i++)
        {
            result ^= data[i];
        }
        return result;
    }

    /// <summary>Sollwertseite (0x30): Widerstand in halben Prozent, übrige Bytes 0xFF.</summary>
    private static byte[] BasicResistancePage(int halfPercent) =>
        new byte[] { FecBasicResistance, 255, 255, 255, 255, 255, 255, (byte)halfPercent };

    /// <summary>0x46 anfordern, der Trainer antwortet mit 0x47 (Befehlsstatus).</summary>
    private static byte[] RequestCommandStatusPage() =>
        new byte[] { FecRequestDataPage, 255, 255, 255, 255, 4, FecCommandStatus, 0x01 };

    /// <summary>Sollwertseite Zielleistung (0x31): 0.25-W-Schritte, übrige Bytes 0xFF.</summary>
    private static byte[] TargetPowerPage(int watts)
    {
        // watts·4 gives quarter-watt units, stored little-endian in bytes 6 and 7: 200 W → 800 =
        // 0x0320 → 20 03. RunTacxAsync limits input to 0–1000 W, so the units fit in 16 bits.
        int units = watts * 4;
        return new byte[] { FecTargetPower, 255, 255, 255, 255, 255, (byte)(units & 0xFF), (byte)((units >> 8) & 0xFF) };
    }

    /// <summary>ANT-Datenrahmen (Sync, Länge 9, Nachrichten-ID, Kanal, 8 Datenbytes, Prüfbyte) für FEC3 (Write).</summary>
    private static byte[] BuildAntFrame(byte messageId, byte[] data)
    {
        // The 13 bytes are the sync byte, the length byte, the message ID, the 9 bytes counted by
        // the length (channel plus 8 data bytes) and the checksum. data must hold at least 8
        // bytes, and each page builder returns exactly 8.
        var frame = new byte[13];
        frame[0] = AntSync;
        frame[1] = 0x09;
        frame[2] = messageId;
        frame[3] = AntChannelNumber;
        Array.Copy(data, 0, frame, 4, 8);
        // The checksum covers bytes 0 to 11, including the sync byte.
        frame[12] = Xor(frame, 12);
        return frame;
    }

    /// <summary>
    /// Wraps one 8-byte page in an ANT frame and writes it to FEC3 with response; returns null
    /// without writing when no write characteristic exists.
    /// </summary>
    private static async Task<GattCommunicationStatus?> SendTacxPageAsync(byte[] data, string label, bool controlCommand = true)
    {
        if (tacxWriteCharacteristic is null)
        {
            Console.WriteLine("FEC3 nicht verfügbar - Schreiben nicht möglich.");
            return null;
        }

        // Pages are sent as acknowledged-data messages.
        var frame = BuildAntFrame(AntAcknowledgedData, data);
        using var writer = new DataWriter();
        writer.WriteBytes(frame);
        var status = await tacxWriteCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);
        // Status requests pass controlCommand=false, so only successful resistance or power writes
        // cause resistance to be released at exit.
        if (controlCommand && status == GattCommunicationStatus.Success)
        {
            tacxControlSent = true;
        }

        Log.Information("Gesendet: {Label} ({Hex}) -> {Status}", label, ToHex(frame), status);
        return status;
    }

    /// <summary>
    /// Connects by address, subscribes to FEC2 for pages and keeps FEC3 for commands, then reads
    /// console input until 'q', end of input or Ctrl+C.
    /// </summary>
    private static async Task RunTacxAsync(string? addressText)
    {
        var device = await ConnectByAddressAsync(addressText, "--tacx");
        if (device is null)
        {
            return;
        }

        try
        {
            Log.Information("Verbunden mit '{Name}'.", device.Name);

            var servicesResult = await device.GetGattServicesForUuidAsync(TacxFecServiceUuid, BluetoothCacheMode.Uncached);
            if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
            {
                Log.Error("Tacx-FE-C-Dienst (6E40FEC1) nicht gefunden ({Status}). Mit --dienste lässt sich prüfen, was das Gerät anbietet.", servicesResult.Status);
                return;
            }

            var service = servicesResult.Services[0];
            var notifyCharacteristic = await GetCharacteristicAsync(service, TacxFecNotifyUuid, "FEC2 (Notify)");
            // May stay null. The session then only reads, and SendTacxPageAsync refuses every
            // command.
            tacxWriteCharacteristic = await GetCharacteristicAsync(service, TacxFecWriteUuid, "FEC3 (Write)");

            // Without the notify characteristic there is nothing to show, so the session ends; the
            // finally block still disposes the device.
            if (notifyCharacteristic is null)
            {
                return;
            }

            notifyCharacteristic.ValueChanged += (_, args) => OnTacxData(args.CharacteristicValue);
            await SubscribeAsync(notifyCharacteristic, GattClientCharacteristicConfigurationDescriptorValue.Notify, "FEC2");

            Console.WriteLine();
            Console.WriteLine("Verbunden. Der Trainer sendet die FE-C-Seiten (Anzeige unten). Eingabe:");
            Console.WriteLine("  Zahl     = Zielleistung in W senden (0-1000, wirkt SOFORT auf den Trainer - niedrig beginnen, z. B. 50)");
            Console.WriteLine("  'frei'   = Basis-Widerstand 0 % senden (Widerstand lösen)");
            Console.WriteLine("  'status' = Befehlsstatus (Seite 0x47) beim Trainer anfordern");
            Console.WriteLine("  'q'      = Beenden (wurde etwas gesendet, wird zuvor der Widerstand gelöst)");
            Console.WriteLine("Ohne Eingabe wird nur gelesen.");
            SetupStatusLines();

            while (running)
            {
                Console.Write("> ");
                string? line = await Task.Run(Console.ReadLine);
                if (line is null)
                {
                    break;
                }
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.Equals("q", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (line.Equals("frei", StringComparison.OrdinalIgnoreCase))
                {
                    await SendTacxPageAsync(BasicResistancePage(0), "Basis-Widerstand 0 %");
                }
                else if (line.Equals("status", StringComparison.OrdinalIgnoreCase))
                {
                    await SendTacxPageAsync(RequestCommandStatusPage(), "Seite 0x47 anfordern", false);
                }
                else if (int.TryParse(line, out int watts) && watts is >= 0 and <= 1000)
                {
                    // Values inside 0–1000 are written at once; anything else, including
                    // non-integers, falls through to the usage message.
                    await SendTacxPageAsync(TargetPowerPage(watts), $"Zielleistung {watts} W");
                    // The status request follows 300 ms later, so the page 0x47 it returns can
                    // report on the power command just sent.
                    await Task.Delay(300);
                    await SendTacxPageAsync(RequestCommandStatusPage(), "Seite 0x47 anfordern", false);
                }
                else
                {
                    Console.WriteLine("Ungültige Eingabe. Zahl 0-1000 (Watt), 'frei', 'status' oder 'q'.");
                }
            }

            // Resistance is released only if some control page was accepted and the write
            // characteristic still exists.
            if (tacxControlSent && tacxWriteCharacteristic is not null)
            {
                Log.Information("Beende: Widerstand wird gelöst (Basis-Widerstand 0 %).");
                await SendTacxPageAsync(BasicResistancePage(0), "Basis-Widerstand 0 % (Ende)");
            }

            Log.Information("Beende...");
        }
        finally
        {
            // Cleared before disposing, so no later write targets a characteristic of the disposed
            // device.
            tacxWriteCharacteristic = null;
            device.Dispose();
        }
    }

    /// <summary>Puffert die eintreffenden FE-C-Daten und zerlegt sie in ANT-Rahmen (synchronisiert auf A4, ein XOR-Prüfbyte am Ende).</summary>
    private static void OnTacxData(IBuffer buffer)
    {
        // Copies the notified bytes; one notification may carry part of a frame, one frame or
        // several.
        var data = new byte[buffer.Length];
        DataReader.FromBuffer(buffer).ReadBytes(data);

        // Buffering and decoding both run under tacxLock, so the page handlers never run
        // concurrently with each other.
        lock (tacxLock)
        {
            tacxBuffer.AddRange(data);

            while (true)
            {
                // Bytes before the next sync byte are dropped; a buffer with no sync byte at all
                // is cleared completely.
                int start = tacxBuffer.IndexOf(AntSync);
                if (start < 0)
                {
                    tacxBuffer.Clear();
                    return;
                }
                if (start > 0)
                {
                    tacxBuffer.RemoveRange(0, start);
                }
                if (tacxBuffer.Count < 2)
                {
                    return;
                }
                // The length byte counts only the bytes between the message ID and the checksum,
                // so four are added for sync, length, message ID and checksum; a length of 9 gives
                // a 13-byte frame.
                int frameLength = tacxBuffer[1] + 4;
                // An incomplete frame stays in the buffer and is completed by the next
                // notification.
                if (tacxBuffer.Count < frameLength)
                {
                    return;
                }

                var frame = tacxBuffer.GetRange(0, frameLength).ToArray();
                tacxBuffer.RemoveRange(0, frameLength);
                // The loop goes on until every complete frame in the buffer has been taken out.
                HandleTacxFrame(frame);
            }
        }
    }

    private static void HandleTacxFrame(byte[] frame)
    {
        if (tacxFramesLogged < 6)
        {
            tacxFramesLogged++;
            Log.Information("Rahmen von FEC2: {Hex}", ToHex(frame));
        }

        // A checksum mismatch is only logged; the frame is still decoded.
        if (Xor(frame, frame.Length - 1) != frame[^1])
        {
            Log.Warning("Prüfsumme stimmt nicht (erwartet {Expected:X2}): {Hex}", Xor(frame, frame.Length - 1), ToHex(frame));
        }

        byte messageId = frame[2];
        if ((messageId != AntBroadcastData && messageId != AntAcknowledgedData) || frame[1] != 0x09)
        {
            // Nicht jeder Rahmen ist eine ANT-Datennachricht (0x4E/0x4F mit 8 Datenbytes); andere Nachrichten
            // werden je Typ einmal geloggt und nicht als Datenseite ausgewertet.
            if (tacxMessageIdsSeen.Add(messageId))
            {
                Log.Information("Nachricht mit Typ 0x{Id:X2}, Länge {Length} (kein Datenrahmen): {Hex}", messageId, frame[1], ToHex(frame));
            }

            return;
        }

        // Bytes 4 to 11 are the 8-byte page that follows sync, length, message ID and channel.
        byte[] data = frame[4..12];
        switch (data[0])
        {
            case FecGeneralFeData:
                HandleGeneralFeData(data);
                break;
            case FecSpecificTrainerData:
                HandleSpecificTrainerData(data);
                break;
            case FecCommandStatus:
                HandleCommandStatus(data);
                break;
            default:
                if (tacxPagesSeen.Add(data[0]))
                {
                    Log.Information("Seite 0x{Page:X2} (erstmals gesehen): {Hex}", data[0], ToHex(data));
                }
                break;
        }

        // Checked only for data frames that reach this point; non-data messages return early and
        // never trigger the summary.
        if (DateTime.UtcNow - tacxLastSummary >= TimeSpan.FromSeconds(10))
        {
            tacxLastSummary = DateTime.UtcNow;
            Log.Information("FE-C: {General} | {Trainer}", tacxGeneralText, tacxTrainerText);
        }
    }

    private static void HandleGeneralFeData(byte[] data)
    {
        // 0xFFFF (65535) bedeutet in den FE-C-Allgemeinseiten "kein Wert verfügbar" - wie der Puls (0xFF) - sonst zeigt die Anzeige 235 km/h.
        int rawSpeed = data[4] | (data[5] << 8);
        // Speed is in 0.001 m/s; multiplying by 3.6/1000 = 0.0036 gives km/h, so 8333 becomes 30.0
        // km/h.
        string speed = rawSpeed == 0xFFFF ? "-" : $"{rawSpeed * 0.0036:0.0} km/h";
        string heartRate = data[6] == 0xFF ? "-" : $"{data[6]} bpm";
        // The FE state is bits 4–6 of the last byte, and the type is the low five bits of byte 1.
        int state = (data[7] >> 4) & 0x07;
        tacxGeneralText = $"Seite 0x10: Typ {data[1] & 0x1F}  Zeit-Zähler {data[2]}  Strecke-Zähler {data[3]} m  Geschwindigkeit {speed}  Puls {heartRate}  FE-Zustand {state}";
        UpdateStatusLine(dataStatusRow, tacxGeneralText + "  |  " + tacxTrainerText);
    }

    private static void HandleSpecificTrainerData(byte[] data)
    {
        // Power is 12 bits: byte 5 plus the low nibble of byte 6, whose high nibble holds the
        // trainer status. With 2C 31 the power is 0x12C = 300 W and the status is 3.
        int power = data[5] | ((data[6] & 0x0F) << 8);
        string cadence = data[2] == 0xFF ? "-" : $"{data[2]} rpm";
        int trainerStatus = (data[6] >> 4) & 0x0F;
        // Flags are the low nibble of byte 7.
        int flags = data[7] & 0x0F;
        tacxTrainerText = $"Seite 0x19: Leistung {power} W  Trittfrequenz {cadence}  Trainerstatus {trainerStatus:X}  Flags {flags:X}";
        UpdateStatusLine(dataStatusRow, tacxGeneralText + "  |  " + tacxTrainerText);
    }

    private static void HandleCommandStatus(byte[] data)
    {
        // Byte 1 holds the command page, byte 2 the sequence number and byte 3 the status code
        // that is mapped here.
        string state = data[3] switch
        {
            0 => "Pass",
            1 => "Fail",
            2 => "Not Supported",
            3 => "Rejected",
            4 => "Pending",
            255 => "Uninitialized",
            _ => $"unbekannt ({data[3]})"
        };
        string text = $"[Befehlsstatus] Befehl 0x{data[1]:X2}  Folge {data[2]}  Status {state}  ({ToHex(data)})";
        UpdateStatusLine(controlStatusRow, text);
        Log.Information("{Text}", text);
    }

    /// <summary>
    /// Decodes each Heart Rate Measurement notification into the data status row; a decode error is
    /// logged with the raw bytes.
    /// </summary>
    private static void OnHeartRateData(IBuffer buffer)
    {
        var data = ToArray(buffer);
        var reader = DataReader.FromBuffer(buffer);
        reader.ByteOrder = ByteOrder.LittleEndian;

        try
        {
            byte flags = reader.ReadByte();
            // Bit 0 selects a 16-bit heart rate instead of 8 bits: flags 00 followed by 48 gives
            // 72 bpm. Fields after the heart rate are not read.
            int heartRate = (flags & 0x01) != 0 ? reader.ReadUInt16() : reader.ReadByte();

            // Only bit 1 is shown as sensor contact.
            bool contact = (flags & 0x02) != 0;

            UpdateStatusLine(dataStatusRow, $"[Heart Rate] Puls={heartRate,3} bpm  Sensorkontakt={contact}  ({ToHex(data)})");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Fehler beim Dekodieren von Heart Rate Measurement. Rohdaten: {Hex}", ToHex(data));
        }
    }

    /// <summary>
    /// Copies the whole buffer into a new array, which is used for hex logging and for index-based
    /// parsing of frames.
    /// </summary>
    private static byte[] ToArray(IBuffer buffer)
    {
        var data = new byte[buffer.Length];
        DataReader.FromBuffer(buffer).ReadBytes(data);
        return data;
    }

    /// <summary>
    /// {0x80, 0x05, 0x01} becomes "80 05 01".
    /// </summary>
    private static string ToHex(byte[] data) => string.Join(" ", data.Select(b => b.ToString("X2")));

    private static void ConfigureLogging()
    {
        // The same folder that PrintReport names in its closing line.
        string logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BleFtmsTester",
            "logs");

        // The minimum level is Debug, and the console shows only the message while the file adds
        // timestamp and level. Daily rolling puts the date into the file name, 14 files are kept,
        // and each file has a size limit of 1024³ bytes.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(outputTemplate: "{Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(logDirectory, "bleftmstester-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    /// <summary>
    /// Prefers the informational version with any "+..." suffix cut off ("1.4.0+abc" → "1.4.0"),
    /// falls back to the assembly version, and returns null if neither exists.
    /// </summary>
    private static string? GetVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        string? informationalVersion = Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute))
            is System.Reflection.AssemblyInformationalVersionAttribute { InformationalVersion: { Length: > 0 } v } ? v.Split('+')[0] : null;
        return informationalVersion is not null ? informationalVersion : version?.ToString();
    }

    /// <summary>
    /// Prints usage text only; Main returns right after it, before any Bluetooth access.
    /// </summary>
    private static void ShowHelp()
    {
        Console.WriteLine("BleFtmsTester - Test-Werkzeug für BLE-FTMS-Fitnessgeräte und -Pulsmesser");
        Console.WriteLine();
        Console.WriteLine("Version: " + GetVersion());
        Console.WriteLine();
        Console.WriteLine("Zweck:");
        Console.WriteLine("  Verbindet sich als BLE-Central (GATT-Client) mit dem ersten gefundenen FTMS-");
        Console.WriteLine("  Gerät oder Pulsmesser, zeigt empfangene Daten (Indoor Bike Data bzw. Heart");
        Console.WriteLine("  Rate Measurement) an und erlaubt bei FTMS zusätzlich das Senden von Steuer-");
        Console.WriteLine("  befehlen (Zielleistung, Start/Stop), um die Kommunikation vor der vollen");
        Console.WriteLine("  Anbindung in ErControl zu validieren.");
        Console.WriteLine();
        Console.WriteLine("Voraussetzungen:");
        Console.WriteLine("  - Windows mit aktiviertem Bluetooth.");
        Console.WriteLine("  - Ein FTMS-fähiges Gerät (Smart-Trainer o.ä.) oder ein BLE-Pulsmesser in");
        Console.WriteLine("    Reichweite und im Pairing-/Sichtbarkeitsmodus.");
        Console.WriteLine();
        Console.WriteLine("Verwendung:");
        Console.WriteLine("  BleFtmsTester.exe [Optionen]");
        Console.WriteLine();
        Console.WriteLine("Optionen:");
        Console.WriteLine("  --alle                Diagnose: listet alle BLE-Geräte in Reichweite mit Name,");
        Console.WriteLine("                        Service-UUIDs und Hersteller-ID auf (kein Verbinden)");
        Console.WriteLine("  --dienste <Adresse>   Diagnose: verbindet sich mit dem Gerät (Adresse aus --alle) und");
        Console.WriteLine("                        listet alle GATT-Dienste und -Merkmale auf. Es wird nichts");
        Console.WriteLine("                        geschrieben oder abonniert.");
        Console.WriteLine("  --tacx <Adresse>      Test für Tacx-Trainer mit FE-C über Bluetooth (Dienst 6E40FEC1):");
        Console.WriteLine("                        liest die FE-C-Seiten (Leistung, Trittfrequenz, Geschwindigkeit) und");
        Console.WriteLine("                        kann auf Eingabe eine Zielleistung senden (wirkt auf den Trainer!).");
        Console.WriteLine("  --version             Zeigt die Versionsnummer an");
        Console.WriteLine("  --help, -h, -?        Zeigt diese Hilfe an");
        Console.WriteLine();
        Console.WriteLine("Befehle bei einem FTMS-Gerät (nach dem Verbinden):");
        Console.WriteLine("  <Zahl>                Zielleistung in Watt senden");
        Console.WriteLine("  start, stop, pause    Start/Resume, Stop, Pause");
        Console.WriteLine("  probe                 Prüft den Steuerungs-Handshake (Request Control, Start/Resume, eine");
        Console.WriteLine("                        niedrige Zielleistung nach Bestätigung) und meldet Success, Ablehnung");
        Console.WriteLine("                        oder Stille des Geräts als Bericht");
        Console.WriteLine("  probe recovery        Wie probe, simuliert zusätzlich einen Control-Verlust (Stop) und prüft,");
        Console.WriteLine("                        was danach nötig ist. ACHTUNG: stoppt die Sitzung am Gerät");
        Console.WriteLine("  q                     Beenden");
        Console.WriteLine();
        Console.WriteLine("Rückmeldung: Die Berichte stehen in der Konsole und in der Logdatei unter");
        Console.WriteLine(@"  %LocalAppData%\BleFtmsTester\logs - bitte die Logdatei weitergeben.");
    }
}
