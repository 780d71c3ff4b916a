/*
 * Holds flight-plan, airport, runway, autopilot-setting and numbered variable values, mostly as
 * strings, plus two doubles, and tells listeners when any of them is replaced. Each value lives in
 * a backing member and is exposed through a wrapper property. The wrapper's setter stores the
 * value and then calls RaisePropertyChanged with the wrapper's own name. A subscriber gets only
 * that name and reads the new value back through the getter. Nothing is parsed or checked on the
 * way in, and a handler sees only changes made after it subscribes.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace CyvaNiaBlazorClient.ViewModels;

/// <summary>
/// Minimal Port
/// </summary>
public class MyViewModel : INotifyPropertyChanged
{
    // A non-null singleton, created by the type's static initializer.
    public static readonly MyViewModel instanceRet = new MyViewModel();

    /// <summary>The shared instance.</summary>
    public static MyViewModel InstanceRet => instanceRet;
    /// <summary>
    /// Public field with no wrapper property, so assigning it raises no change notification.
    /// </summary>
    public string? _name;
    /// <summary>
    /// Backing fields for Wlatmov and Wlongmov; they start at 0 until assigned.
    /// </summary>
    private double _wlatmov;
    private double _wlongmov;

    // Plano principal
    public string? _sidproc { get; set; }
    /// <summary>
    /// These underscore auto-properties are public backing stores for the wrappers further down.
    /// Writing one directly, such as _starproc, changes the value without raising PropertyChanged.
    /// Assign through the wrapper (StarProc) when listeners must react.
    /// </summary>
    public string? _starproc { get; set; }
    public string? _iapproc { get; set; }
    public string? _iaptransitions { get; set; }
    public string? _turnpointcoords { get; set; }
    public string? _transitionidentifier { get; set; }
    public string? _ocrplano { get; set; }
    public string? _icaosetup { get; set; }
    public string? _imagemudou { get; set; }
    public string? _altura { get; set; }
    public string? _tabrunway { get; set; }
    /// <summary>
    /// Declared non-nullable but given no value by the empty constructor, so RunwayDep and
    /// RunwayDest return null until first assigned.
    /// </summary>
    public string _runwaydep { get; set; }
    public string _runwaydest { get; set; }
    public string? _disttoultbind { get; set; }
    public string? _disttotarget { get; set; }
    public string? _icao { get; set; }
    public string? _mydestin { get; set; }
    public string? _mydestinwithcoords { get; set; }
    public string? _mydepart { get; set; }
    public string? _newchart { get; set; }
    public string? _simconnected { get; set; }
    public string? _airportchanged { get; set; }
    public string? _airpandrunwchanged { get; set; }
    public string? _runwchanged { get; set; }
    public string? _runwCTLchanged { get; set; }
    public string? _Pausechanged { get; set; }
    public string? _Zoomchanged { get; set; }

    public string? _heads { get; set; }
    public string? _headact { get; set; }
    public string? _headcircletoland { get; set; }

    public string? _setvs { get; set; }
    public string? _setbk { get; set; }

    public string? _setalt { get; set; }

    // RichVariables
    public string? _rvar10 { get; set; }
    /// <summary>
    /// Backing stores for RVar10 through RVar30, one per number with no gaps; direct writes raise
    /// no notification.
    /// </summary>
    public string? _rvar11 { get; set; }
    public string? _rvar12 { get; set; }
    public string? _rvar13 { get; set; }
    public string? _rvar14 { get; set; }
    public string? _rvar15 { get; set; }
    public string? _rvar16 { get; set; }
    public string? _rvar17 { get; set; }
    public string? _rvar18 { get; set; }
    public string? _rvar19 { get; set; }
    public string? _rvar20 { get; set; }
    public string? _rvar21 { get; set; }
    public string? _rvar22 { get; set; }
    public string? _rvar23 { get; set; }
    public string? _rvar24 { get; set; }
    public string? _rvar25 { get; set; }
    public string? _rvar26 { get; set; }
    public string? _rvar27 { get; set; }
    public string? _rvar28 { get; set; }
    public string? _rvar29 { get; set; }
    public string? _rvar30 { get; set; }

    // NumberVariables
    public string? _nvar12 { get; set; }
    /// <summary>
    /// Backing stores for NVar12 through NVar30, one per number with no gaps; direct writes raise
    /// no notification.
    /// </summary>
    public string? _nvar13 { get; set; }
    public string? _nvar14 { get; set; }
    public string? _nvar15 { get; set; }
    public string? _nvar16 { get; set; }
    public string? _nvar17 { get; set; }
    public string? _nvar18 { get; set; }
    public string? _nvar19 { get; set; }
    public string? _nvar20 { get; set; }
    public string? _nvar21 { get; set; }
    public string? _nvar22 { get; set; }
    public string? _nvar23 { get; set; }
    public string? _nvar24 { get; set; }
    public string? _nvar25 { get; set; }
    public string? _nvar26 { get; set; }
    public string? _nvar27 { get; set; }
    public string? _nvar28 { get; set; }
    public string? _nvar29 { get; set; }
    public string? _nvar30 { get; set; }

    public ICommand MyCommand { get; }

    /// <summary>
    /// Assigns nothing, so every string member starts null and both doubles start at 0. The shared
    /// instance and any instance built elsewhere start alike and keep separate values.
    /// </summary>
    public MyViewModel()
    {

    }



    // Propriedades da plano principal
    public string? IapProc
    {
        get { return _iapproc; }
        // Sets the value, then notifies, so a handler that reads IapProc sees the new value. There
        // is no equality check: assigning the same string again still raises the event, and every
        // wrapper below follows this pattern.
        set { _iapproc = value; RaisePropertyChanged("IapProc"); }
    }
    public string? IapTransitions
    {
        get { return _iaptransitions; }
        // The literal passed to RaisePropertyChanged must match the property name, because
        // handlers filter on that string; renaming the property without updating the literal
        // silences it for them.
        set { _iaptransitions = value; RaisePropertyChanged("IapTransitions"); }
    }

    public string? StarProc
    {
        get { return _starproc; }
        set { _starproc = value; RaisePropertyChanged("StarProc"); }
    }

    public string? SidProc
    {
        get { return _sidproc; }
        set { _sidproc = value; RaisePropertyChanged("SidProc"); }
    }

    /// <summary>
    /// Numeric, unlike the string members around it; the getter returns the stored double
    /// unchanged, 0 when never set.
    /// </summary>
    public double Wlatmov
    {
        get { return _wlatmov; }
        set { _wlatmov = value; RaisePropertyChanged("Wlatmov"); }
    }

    public double Wlongmov
    {
        get { return _wlongmov; }
        set { _wlongmov = value; RaisePropertyChanged("Wlongmov"); }
    }

    /// <summary>
    /// Monitora o estado do botao para desabilitar o outro
    /// </summary>
    public string? _contentControl { get; set; }
    /// <summary>
    /// Typed object for callers but stored as string. The setter's cast accepts only a string or
    /// null. Assigning any other object, such as a boxed int 5, throws InvalidCastException before
    /// the value is stored or any event is raised.
    /// </summary>
    public object? ContentControl
    {
        // Returns the stored string, or null, boxed as object.
        get { return _contentControl; }
        set { _contentControl = (string?)value; RaisePropertyChanged("ContentControl"); }
    }

    public string? ImageMudou
    {
        get { return _imagemudou; }
        set { _imagemudou = value; RaisePropertyChanged("ImageMudou"); }
    }

    public string? OcrPlano
    {
        get { return _ocrplano; }
        set { _ocrplano = value; RaisePropertyChanged("OcrPlano"); }
    }

    public string? RunwayTab
    {
        get { return _tabrunway; }
        set { _tabrunway = value; RaisePropertyChanged("RunwayTab"); }
    }

    /// <summary>
    /// The getter can still return null here despite the string type, as the constructor leaves
    /// _runwaydest unset.
    /// </summary>
    public string RunwayDest
    {
        get { return _runwaydest; }
        set { _runwaydest = value; RaisePropertyChanged("RunwayDest"); }
    }

    public string RunwayDep
    {
        get { return _runwaydep; }
        set { _runwaydep = value; RaisePropertyChanged("RunwayDep"); }
    }

    public string? ICAOReturned
    {
        // The property name ICAOReturned differs from the backing name _icao; the event carries
        // ICAOReturned, so handlers match on that.
        get { return _icao; }
        set { _icao = value; RaisePropertyChanged("ICAOReturned"); }
    }

    public string? ICAOSetup
    {
        get { return _icaosetup; }
        set { _icaosetup = value; RaisePropertyChanged("ICAOSetup"); }
    }
    public string? Destino
    {
        // Destino and DestinoWithCoords are separate stores: setting one neither changes nor
        // notifies the other.
        get { return _mydestin; }
        set { _mydestin = value; RaisePropertyChanged("Destino"); }
    }

    public string? DestinoWithCoords
    {
        get { return _mydestinwithcoords; }
        set { _mydestinwithcoords = value; RaisePropertyChanged("DestinoWithCoords"); }
    }

    public string? TurnPointCoords
    {
        get { return _turnpointcoords; }
        set { _turnpointcoords = value; RaisePropertyChanged("TurnPointCoords"); }
    }

    public string? Departure
    {
        get { return _mydepart; }
        set { _mydepart = value; RaisePropertyChanged("Departure"); }
    }

    public string? NewChart
    {
        get { return _newchart; }
        set { _newchart = value; RaisePropertyChanged("NewChart"); }
    }

    public string? AlturaUpdated
    {
        get { return _altura; }
        set { _altura = value; RaisePropertyChanged("AlturaUpdated"); }
    }

    public string? SimConnected
    {
        get { return _simconnected; }
        set { _simconnected = value; RaisePropertyChanged("SimConnected"); }
    }

    public string? Airpchanged
    {
        // Airpchanged, AirpAndRunwchanged, Runwchanged, RunwCTLchanged, Pausechanged and
        // Zoomchanged are plain strings. Because every assignment notifies, even an unchanged
        // value, a caller can reassign the same text to make handlers fire again.
        get { return _airportchanged; }
        set { _airportchanged = value; RaisePropertyChanged("Airpchanged"); }
    }

    public string? AirpAndRunwchanged
    {
        get { return _airpandrunwchanged; }
        set { _airpandrunwchanged = value; RaisePropertyChanged("AirpAndRunwchanged"); }
    }

    public string? Runwchanged
    {
        get { return _runwchanged; }
        set { _runwchanged = value; RaisePropertyChanged("Runwchanged"); }
    }

    public string? RunwCTLchanged
    {
        get { return _runwCTLchanged; }
        set { _runwCTLchanged = value; RaisePropertyChanged("RunwCTLchanged"); }
    }

    public string? Pausechanged
    {
        get { return _Pausechanged; }
        set { _Pausechanged = value; RaisePropertyChanged("Pausechanged"); }
    }

    public string? Zoomchanged
    {
        get { return _Zoomchanged; }
        set { _Zoomchanged = value; RaisePropertyChanged("Zoomchanged"); }
    }

    public string? Headset
    {
        // Headset reads and writes _heads, and HeadCTL reads and writes _headcircletoland; the
        // event name is the wrapper name, not the backing name.
        get { return _heads; }
        set { _heads = value; RaisePropertyChanged("Headset"); }
    }

    public string? Headact
    {
        get { return _headact; }
        set { _headact = value; RaisePropertyChanged("Headact"); }
    }

    public string? HeadCTL
    {
        get { return _headcircletoland; }
        set { _headcircletoland = value; RaisePropertyChanged("HeadCTL"); }
    }

    public string? SetAlt
    {
        // SetAlt, SetVs and SetBk store text only; conversion to a number, if any, is left to
        // whoever reads them.
        get { return _setalt; }
        set { _setalt = value; RaisePropertyChanged("SetAlt"); }
    }

    public string? SetVs
    {
        get { return _setvs; }
        set { _setvs = value; RaisePropertyChanged("SetVs"); }
    }

    public string? SetBk
    {
        get { return _setbk; }
        set { _setbk = value; RaisePropertyChanged("SetBk"); }
    }

    public string? DisttoTarget
    {
        get { return _disttotarget; }
        set { _disttotarget = value; RaisePropertyChanged("DisttoTarget"); }
    }

    public string? DisttoUltbind
    {
        get { return _disttoultbind; }
        set { _disttoultbind = value; RaisePropertyChanged("DisttoUltbind"); }
    }

    // RichVariables
    public string? RVar10
    {
        // RichVariables wrappers, one per number from 10 to 30, each with its own backing store
        // and matching event name, for example RVar10 raising RVar10.
        get { return _rvar10; }
        set { _rvar10 = value; RaisePropertyChanged("RVar10"); }
    }

    public string? RVar11
    {
        get { return _rvar11; }
        set { _rvar11 = value; RaisePropertyChanged("RVar11"); }
    }

    public string? RVar12
    {
        get { return _rvar12; }
        set { _rvar12 = value; RaisePropertyChanged("RVar12"); }
    }

    public string? RVar13
    {
        get { return _rvar13; }
        set { _rvar13 = value; RaisePropertyChanged("RVar13"); }
    }

    public string? RVar14
    {
        get { return _rvar14; }
        set { _rvar14 = value; RaisePropertyChanged("RVar14"); }
    }

    public string? RVar15
    {
        get { return _rvar15; }
        set { _rvar15 = value; RaisePropertyChanged("RVar15"); }
    }

    public string? RVar16
    {
        get { return _rvar16; }
        set { _rvar16 = value; RaisePropertyChanged("RVar16"); }
    }

    public string? RVar17
    {
        get { return _rvar17; }
        set { _rvar17 = value; RaisePropertyChanged("RVar17"); }
    }

    public string? RVar18
    {
        get { return _rvar18; }
        set { _rvar18 = value; RaisePropertyChanged("RVar18"); }
    }

    public string? RVar19
    {
        get { return _rvar19; }
        set { _rvar19 = value; RaisePropertyChanged("RVar19"); }
    }

    public string? RVar20
    {
        get { return _rvar20; }
        set { _rvar20 = value; RaisePropertyChanged("RVar20"); }
    }

    public string? RVar21
    {
        get { return _rvar21; }
        set { _rvar21 = value; RaisePropertyChanged("RVar21"); }
    }

    public string? RVar22
    {
        get { return _rvar22; }
        set { _rvar22 = value; RaisePropertyChanged("RVar22"); }
    }

    public string? RVar23
    {
        get { return _rvar23; }
        set { _rvar23 = value; RaisePropertyChanged("RVar23"); }
    }

    public string? RVar24
    {
        get { return _rvar24; }
        set { _rvar24 = value; RaisePropertyChanged("RVar24"); }
    }

    public string? RVar25
    {
        get { return _rvar25; }
        set { _rvar25 = value; RaisePropertyChanged("RVar25"); }
    }

    public string? RVar26
    {
        get { return _rvar26; }
        set { _rvar26 = value; RaisePropertyChanged("RVar26"); }
    }

    public string? RVar27
    {
        get { return _rvar27; }
        set { _rvar27 = value; RaisePropertyChanged("RVar27"); }
    }

    public string? RVar28
    {
        get { return _rvar28; }
        set { _rvar28 = value; RaisePropertyChanged("RVar28"); }
    }

    public string? RVar29
    {
        get { return _rvar29; }
        set { _rvar29 = value; RaisePropertyChanged("RVar29"); }
    }

    public string? RVar30
    {
        get { return _rvar30; }
        set { _rvar30 = value; RaisePropertyChanged("RVar30"); }
    }

    // NumberVariables
    public string? NVar12
    {
        // NumberVariables wrappers, one per number from 12 to 30. Despite the group name, each
        // holds a string and nothing checks that it is numeric.
        get { return _nvar12; }
        set { _nvar12 = value; RaisePropertyChanged("NVar12"); }
    }

    public string? NVar13
    {
        get { return _nvar13; }
        set { _nvar13 = value; RaisePropertyChanged("NVar13"); }
    }

    public string? NVar14
    {
        get { return _nvar14; }
        set { _nvar14 = value; RaisePropertyChanged("NVar14"); }
    }

    public string? NVar15
    {
        get { return _nvar15; }
        set { _nvar15 = value; RaisePropertyChanged("NVar15"); }
    }

    public string? NVar16
    {
        get { return _nvar16; }
        set { _nvar16 = value; RaisePropertyChanged("NVar16"); }
    }

    public string? NVar17
    {
        get { return _nvar17; }
        set { _nvar17 = value; RaisePropertyChanged("NVar17"); }
    }

    public string? NVar18
    {
        get { return _nvar18; }
        set { _nvar18 = value; RaisePropertyChanged("NVar18"); }
    }

    public string? NVar19
    {
        get { return _nvar19; }
        set { _nvar19 = value; RaisePropertyChanged("NVar19"); }
    }

    public string? NVar20
    {
        get { return _nvar20; }
        set { _nvar20 = value; RaisePropertyChanged("NVar20"); }
    }

    public string? NVar21
    {
        get { return _nvar21; }
        set { _nvar21 = value; RaisePropertyChanged("NVar21"); }
    }

    public string? NVar22
    {
        get { return _nvar22; }
        set { _nvar22 = value; RaisePropertyChanged("NVar22"); }
    }

    public string? NVar23
    {
        get { return _nvar23; }
        set { _nvar23 = value; RaisePropertyChanged("NVar23"); }
    }

    public string? NVar24
    {
        get { return _nvar24; }
        set { _nvar24 = value; RaisePropertyChanged("NVar24"); }
    }

    public string? NVar25
    {
        get { return _nvar25; }
        set { _nvar25 = value; RaisePropertyChanged("NVar25"); }
    }

    public string? NVar26
    {
        get { return _nvar26; }
        set { _nvar26 = value; RaisePropertyChanged("NVar26"); }
    }

    public string? NVar27
    {
        get { return _nvar27; }
        set { _nvar27 = value; RaisePropertyChanged("NVar27"); }
    }

    public string? NVar28
    {
        get { return _nvar28; }
        set { _nvar28 = value; RaisePropertyChanged("NVar28"); }
    }

    public string? NVar29
    {
        get { return _nvar29; }
        set { _nvar29 = value; RaisePropertyChanged("NVar29"); }
    }

    public string? NVar30
    {
        get { return _nvar30; }
        set { _nvar30 = value; RaisePropertyChanged("NVar30"); }
    }

    /// <summary>
    /// Stays null until a handler is attached; RaisePropertyChanged checks for that before
    /// invoking.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Builds a fresh PropertyChangedEventArgs for each call and passes this instance as sender.
    /// Handlers therefore know which object changed even when instances other than InstanceRet
    /// exist.
    /// </summary>
    private void RaisePropertyChanged(string name)
    {
        // With no subscribers, the change is stored and the notification is skipped instead of
        // throwing a NullReferenceException.
        if (this.PropertyChanged != null)
        {
            // Handlers run on the caller's thread, inside the setter, before the assignment
            // statement returns.
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

}
