using System;

namespace ResturantOperatingSystem.Desktop.Application.Models.Auth;

//  APPLICATION — Desktop login challenge status result
//  Captures one poll result and any approved session only on the approved outcome.
public sealed record DesktopLoginChallengeStatusResult(
    //  PROPERTY: Success — Indicates whether the status poll completed successfully.
    //  DEFAULT: false — Failure state keeps the desktop login page retryable.
    //  SECURITY: false must not reveal whether submitted challenge values exist to unauthenticated callers.
    bool Success,

    //  PROPERTY: Status — Poll status as seen by the desktop app.
    //  DEFAULT: null — Present only when the poll request fails before server status is known.
    //  SECURITY: Expired/not-found challenges must all return safe retryable outcomes.
    string? Status,

    //  PROPERTY: ExpiresAtUtc — UTC timestamp when the handoff expires.
    //  DEFAULT: null — Present for pending and approved/present challenge records.
    //  CONSTRAINT: Approved data must be stored only while the local WPF workspace store remains short-lived.
    DateTimeOffset? ExpiresAtUtc,

    //  PROPERTY: ApprovedLogin — Short-lived app login result received only after browser approval.
    //  DEFAULT: null — Present only when status is approved and the one-time challenge has not expired.
    //  SECURITY: The WPF application stores this only in the local desktop workspace store, never a shared user session.
    DesktopLoginResult? ApprovedLogin,

    //  PROPERTY: Error — User-safe reason the poll failed or challenge was unavailable.
    //  DEFAULT: null — Present only when Success is false.
    //  SECURITY: Never include challenge secrets, database text, or raw exception details.
    string? Error);
