// Stand-in for the vendor namespaces that src/ imports but calls nothing from: they only have to exist.
namespace FourthGenProtocolLib { }
namespace Question { }
namespace ScanBoardAccessor.Reponse { }
namespace ScanBoardAccessor.Request { }
namespace SI.ControllerMode.Helper { }
