/// <summary>
/// Callback signatures, each passing a result plus short hCode and err values.
/// </summary>
internal unsafe delegate void ElementTranPostDelegate(ELEMENT* result, short hCode, short err);

internal delegate void ProxyHndTranPostDelegate(int result, short hCode, short err);

internal delegate void ShortTranPostDelegate(short result, short hCode, short err);
