/*
 * Carries a login-device failure's HTTP status, code, optional removal object and retry counters
 * inside a contract exception keyed by that code.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Account;

public sealed class LoginDeviceRequestException(LoginDeviceFailure failure,string message):AccountDeviceContractException(failure.Code,message){public LoginDeviceFailure? Failure{get;}=failure;}
public sealed record LoginDeviceFailure(int Status,string Code,JsonObject? Removal,int? AttemptsLeft,int? RetryAfterSeconds);
