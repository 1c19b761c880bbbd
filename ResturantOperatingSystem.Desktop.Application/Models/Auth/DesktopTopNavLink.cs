namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

//  APPLICATION — Desktop top navigation link — Describes one desktop tab route with an explicit active-route match rule.
//  Route values are application routes only; no database, authentication utility, or runtime token data is encoded here.
public sealed record DesktopTopNavLink(
    //  PROPERTY: Route — Desktop route assigned to the top navigation tab.
    //  DEFAULT: None — Required so shell navigation and ViewModel selection use the same key.
    //  CONSTRAINT: Keep this inside the application route catalog; never place authentication secrets in route keys.
    string Route,
    //  PROPERTY: Label — User-facing tab label displayed by the desktop navigation surface.
    //  DEFAULT: None — Required so every configured tab has a readable label.
    //  SECURITY: Label text must remain localized UI copy and must not contain tokens or user identifiers.
    string Label,
    //  PROPERTY: MatchAll — Indicates the explicit active-route match rule for this tab.
    //  DEFAULT: false
    bool MatchAll = false);
