using System.Collections.Generic;

namespace Welbetor.Auxiliary;

// What connecting a credential found: the properties the account can see, which one of them
// is this project's (null Matched means none, the credential still works), the sentence to
// show, whether it failed, and the account that was tested where there is one.
public sealed record AuxiliaryCheck(
	List<AuxiliaryProperty> Properties,
	AuxiliaryProperty? Matched,
	string Said,
	bool IsError,
	string Account = "");
