/*
 * Runs a password fallback for consent. PBKDF2-SHA256 turns a password and 32-byte salt into a
 * verifier, and an HMAC proof made with it binds the session, fingerprint and nonce. LocalConsent
 * starts as PENDING and can be accepted only within 30 seconds. After that, Timeout either expires
 * it or moves it to WAITING_PASSWORD with a fresh nonce and returns the offer that Answer
 * consumes. Verify then checks the returned proof against the local verifier within 90 seconds.
 */
namespace Syrivan.Protocol;
using System.Security.Cryptography;
using System.Text;

public static class PasswordFallback
{
    public const int Iterations=600_000;
    public static byte[] Derive(string password,byte[] salt)
    {
        if(password.Length is<16 or>128||salt.Length!=32)
            throw new ArgumentException("Use uma senha individual de 16 a 128 caracteres.");
        return Rfc2898DeriveBytes.Pbkdf2(password,salt,Iterations,HashAlgorithmName.SHA256,32);
    }
    /// <summary>
    /// The verifier is the HMAC key, and the message is a fixed label followed by the session,
    /// fingerprint and nonce text, separated by newlines, so a proof is valid only for that exact
    /// offer.
    /// </summary>
    public static byte[] Proof(byte[] verifier,string session,string fingerprint,string nonce)
        => HMACSHA256.HashData(verifier,Encoding.UTF8.GetBytes($"SyrivanFallbackV1\n{session}\n{fingerprint}\n{nonce}"));

    public static string Answer(string password,Message challenge)
    {
        // The iteration count must equal the local constant, so the verifier derived here matches
        // the one the other side derives from the same salt.
        if(challenge.Type!="fallback_offer"||challenge.Iterations!=Iterations||challenge.Session is null||challenge.Fingerprint is null||challenge.Nonce is null||challenge.Key is null)
            throw new InvalidDataException("Desafio de senha inválido.");
        // The nonce is only decoded to check that it is 32 bytes long; the proof is built over its
        // base64 text.
        if(Convert.FromBase64String(challenge.Nonce).Length!=32)
            throw new InvalidDataException("Nonce inválido.");
        var verifier=Derive(password,Convert.FromBase64String(challenge.Key));
        // The finally block clears the derived verifier even if building the proof throws.
        try{return Convert.ToBase64String(Proof(verifier,challenge.Session,challenge.Fingerprint,challenge.Nonce));}
        finally{CryptographicOperations.ZeroMemory(verifier);}
    }
}

public sealed class LocalConsent
{
    string fingerprint;
    readonly TimeProvider time;
    readonly DateTimeOffset created;
    DateTimeOffset passwordExpires;
    string? nonce;int attempts;
    public LocalConsent(string session,string fingerprint,TimeProvider? clock=null)
    {
        this.fingerprint=fingerprint;
        time=clock??TimeProvider.System;
        created=time.GetUtcNow();
        Session=session;State="PENDING";
    }
    public string Session{get;}
    public string State{get;private set;}
    public bool Approved=>State=="ACCEPTED";
    /// <summary>
    /// Acceptance counts from construction, so a call at 30 seconds or later fails and leaves the
    /// state PENDING for Timeout.
    /// </summary>
    public bool Accept(){if(State!="PENDING"||time.GetUtcNow()-created>=TimeSpan.FromSeconds(30))return false;State="ACCEPTED";return true;}
    public void Reject(){State="DECLINED";nonce=null;}
    public void End(){State="ENDED";nonce=null;}

    public Message? Timeout(bool enabled,byte[] salt)
    {
        // Before 30 seconds, or once the state has left PENDING, Timeout does nothing and returns
        // null.
        if(State!="PENDING"||time.GetUtcNow()-created<TimeSpan.FromSeconds(30))return null;
        if(!enabled)
        {
            State="EXPIRED";
            return null;
        }
        State="WAITING_PASSWORD";
        passwordExpires=time.GetUtcNow().AddSeconds(90);
        // Each offer gets a new random nonce, so a proof computed for an earlier offer no longer
        // matches.
        nonce=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return new("fallback_offer",Key:Convert.ToBase64String(salt),Nonce:nonce,Session:Session,Fingerprint:fingerprint,Iterations:PasswordFallback.Iterations);
    }

    public bool Verify(string? signature,byte[] verifier)
    {
        if(State!="WAITING_PASSWORD"||nonce is null)return false;
        // Expiry or a fourth call after three attempts ends the consent for good. For example,
        // attempts 0, 1 and 2 are checked, and the next call ends it.
        if(time.GetUtcNow()>=passwordExpires||attempts>=3)
        {
            End();
            return false;
        }
        // The attempt is counted before decoding, so malformed base64 also uses up one of the
        // three tries.
        attempts++;
        byte[] received;
        try{received=Convert.FromBase64String(signature??"");}
        catch(FormatException){return false;}
        // FixedTimeEquals returns false when the lengths differ, which covers a decoded signature
        // of the wrong size.
        var valid=CryptographicOperations.FixedTimeEquals(received,PasswordFallback.Proof(verifier,Session,fingerprint,nonce));
        if(valid)
        {
            State="ACCEPTED";
            // Clearing the nonce makes any later Verify call fail at the first check.
            nonce=null;
        }
        return valid;
    }
}
