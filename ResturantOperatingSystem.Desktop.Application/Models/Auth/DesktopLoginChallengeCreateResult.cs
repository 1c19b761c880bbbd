using System;

namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

//  APPLICATION — Desktop login challenge create result
//  Contains the localhost-only challenge tuple and browser URL for one Desktop handoff.
public sealed record DesktopLoginChallengeCreateResult(
    //  PROPERTY: Success — Indicates whether the Desktop handoff was created.
    //  DEFAULT: false — Callers must not open or poll a missing challenge.
    //  SECURITY: false fails closed when the Web service cannot create a pending Desktop handoff.
    bool Success,

    //  PROPERTY: ChallengeId — Server-side pending Desktop login challenge identifier.
    //  DEFAULT: null — Present only after the challenge tuple is created.
    //  SECURITY: Shared with the browser route but not with other local applications.
    Guid? ChallengeId,

    //  PROPERTY: ChallengeCode — Short inspectable code shown by WPF and Web.
    //  DEFAULT: null — Present only after a valid handoff exists.
    //  CONSTRAINT: Never log this value because it is one half of the localhost approval tuple.
    string? ChallengeCode,

    //  PROPERTY: ChallengeSecret — Opaque high-entropy Desktop polling secret.
    //  DEFAULT: null — Present only after a valid handoff exists.
    //  CONSTRAINT: Never log this value and keep transport retention short.
    string? ChallengeSecret,

    //  PROPERTY: WebLoginUrl — Absolute Web browser login URL that carries the challenge tuple.
    //  DEFAULT: null — Present only after ROS Web is online.
    //  CONSTRAINT: Use through the recorded external-browser shell integration; do not use WPF navigation.
    string? WebLoginUrl,

    //  PROPERTY: ExpiresAtUtc — UTC timestamp when the handoff expires.
    //  DEFAULT: null — Present only after a valid handoff exists.
    //  CONSTRAINT: Drop locally approved login data if the handoff expires before WPF store commits.
    DateTimeOffset? ExpiresAtUtc,

    //  PROPERTY: Error — User-safe reason Desktop handoff creation failed.
    //  DEFAULT: null — Present only when Success is false.
    //  SECURITY: Never include challenge secrets, Web tokens, database text, or raw diagnostics.
    string? Error);
