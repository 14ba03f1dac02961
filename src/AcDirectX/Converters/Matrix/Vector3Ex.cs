/*
 * Holds an authorization checker's state: injected delegates supply device results, machine info,
 * codes and a native state gate, while a lock, a one-slot semaphore, a refresh timer and a device
 * monitor coordinate refreshes.
 */
using System;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using System.Windows;
using AcDirectX.Converters.Matrix.MachineInfo;
using AcDirectX.DI;
using CadAider.Shared.Common;

namespace AcDirectX.Converters.Matrix;

public class Vector3Ex
{
    private readonly Func<string, CoreAotDeviceResult> deviceAuthorization;
    private readonly Func<CadMachineCodeSnapshot> machineInfo;
    private readonly Func<string> authorizationCode;
    private readonly Func<string> legacyTimeTransportValue;
    private readonly Func<NativeStateGate, bool> readStateGate;
    private readonly object authorizationSync = new object();
    /// <summary>
    /// Initial and maximum count of one, so at most one poll runs at a time.
    /// </summary>
    private readonly SemaphoreSlim pollGate = new SemaphoreSlim(1, 1);
    private readonly System.Timers.Timer dogRefreshTimer;
    private DogDeviceChangeMonitor dogDeviceChangeMonitor;
    private long authorizationVersion;
    private bool loaded;
    private MatrixType loadedMatrixType = MatrixType.未授权;
    /// <summary>
    /// Flag separates a loaded 未授权 from the field's default value.
    /// </summary>
    private bool hasLoadedMatrixType;
    private int loadedRemainingTime;
    private bool hasKnownState;
    private MatrixType knownMatrixType;
    private int knownRemainingTime;
    private string firstCachedText;
    private string secondCachedText;
}
