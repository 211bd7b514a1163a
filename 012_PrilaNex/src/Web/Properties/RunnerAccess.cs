// ActivityRunner sends its e-mails through the internal EmailSender of 012 src/AppModel/Config.cs, which
// PrilaNex.Web builds (the runner's own 001 copy stays out of the build as the thinner twin).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ActivityRunner")]
