// Namespaces the sources import that hold no type of their own.
namespace TalvaVik.Config { }
namespace TalvaVik.Installer { }
namespace TalvaVik.Safety { }
namespace TalvaVik.Telemetry { }
namespace TalvaVik.Telemetry.Adapters { }
namespace TalvaVik.Runtime { }
namespace TalvaVik.Services { }
namespace TalvaVik.Providers { }
namespace TalvaVik.Diagnostics { }
namespace TalvaVik.Games { }
namespace TalvaVik.UI { }
namespace TalvaVik.Widget { }
namespace TalvaVik.Logging { }
namespace TalvaVik.Rf2 { }
