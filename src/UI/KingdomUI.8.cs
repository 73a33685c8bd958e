/*
 * Draws several parts of the kingdom screen with Unity's immediate-mode GUI: the account-security
 * and password-recovery modal, a scene-statistics overlay, an about card, the glowing title logo,
 * the sky backdrop and clouds, the notification list, the jukebox box and the left navigation
 * rail. GUI calls run on every GUI event, so each method recomputes its layout from Screen size on
 * every call, and button presses change shared fields such as panel, securitySignupOpen,
 * passwordRecoveryOpen and the auth and recovery strings at once. The modal passes account results
 * on to wallet, analytics and notifications. Most methods that tint with GUI.color put the old
 * color back before returning.
 */
using System;
using System.Linq;
using TorreTor.Economy;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// The modal has two modes: sign-up with three security questions when securitySignupOpen
        /// is set, and recovery when passwordRecoveryOpen is set. Recovery has two steps. The
        /// username step stays up until GetSecurityQuestions returns a non-null array, and then the
        /// answer and new-password step is shown. Sign-up takes precedence in every branch that
        /// tests the flags, so it wins if both are set.
        /// </summary>
        private void DrawPasswordSecurityModal()
        {
            var width = 520f;
            var height = 560f;
            var x = (Screen.width - width) * 0.5f;
            // The panel is centred, but its top is held at no less than 24 px. For example, with
            // Screen.height 500, (500 - 560) / 2 = -30 becomes 24, and the panel then runs past
            // the bottom edge.
            var y = Mathf.Max(24f, (Screen.height - height) * 0.5f);
            // A translucent black quad drawn over the whole screen dims everything behind the
            // modal. The color is then reset to white so the panel itself is not tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.58f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, loginPanel);
            GUI.Label(new Rect(x + 36, y + 24, width - 72, 34), securitySignupOpen ? "SECURE YOUR ACCOUNT" : "PASSWORD RECOVERY", new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, fontSize = 22 });
            // Closing clears both mode flags and returns at once, so the rest of the modal is not
            // drawn or handled for this event.
            if (GUI.Button(new Rect(x + width - 48, y + 14, 32, 32), "×"))
            {
                securitySignupOpen = false;
                passwordRecoveryOpen = false;
                return;
            }
            float fieldY = y + 76;
            // This is the first recovery step. It stays on screen until a question set has been
            // loaded.
            if (passwordRecoveryOpen && !recoveryQuestionsLoaded)
            {
                GUI.Label(new Rect(x + 48, fieldY, width - 96, 22), "USERNAME", loginLabel);
                recoveryUsername = GUI.TextField(new Rect(x + 48, fieldY + 26, width - 96, 42), recoveryUsername, loginField);
                fieldY += 88;
                GUI.Label(new Rect(x + 48, fieldY, width - 96, 60), "Enter the username for the account. We will show the three questions selected when it was created.", new GUIStyle(small) { wordWrap = true });
                fieldY += IslandOverlayY;
                if (GlossyButton(new Rect(x + 48, fieldY, width - 96, IslandOverlayHeight), "CONTINUE", candyButton))
                {
                    // A null result leaves recoveryQuestionsLoaded false, so the user stays on
                    // this step and the message written into recoveryMessage shows at the bottom
                    // of the modal.
                    recoveryQuestions = accounts.GetSecurityQuestions(recoveryUsername, out recoveryMessage);
                    recoveryQuestionsLoaded = recoveryQuestions != null;
                }
            }
            else
            {
                GUI.Label(new Rect(x + 48, fieldY, width - 96, 42), securitySignupOpen ? "Choose three different questions. Answers are not case-sensitive." : "Answer all three questions, then choose a new password.", new GUIStyle(small) { wordWrap = true });
                fieldY += 48;
                // Each of the three slots uses the same index into securityAnswers, so sign-up and
                // recovery share one answer array.
                for (var item = 0; item < 3; item++)
                {
                    // At sign-up the prompt is the choice text picked by that slot's index. In
                    // recovery it is the question text loaded for the account.
                    string prompt = securitySignupOpen ? securityQuestionChoices[securityQuestionIndices[item]] : recoveryQuestions[item];
                    if (securitySignupOpen)
                    {
                        // Each click moves the slot to the next choice and wraps with modulo. With
                        // 5 choices, index 4 goes back to 0.
                        if (GUI.Button(new Rect(x + 48, fieldY, width - 96, 28), prompt)) securityQuestionIndices[item] = (securityQuestionIndices[item] + 1) % securityQuestionChoices.Length;
                    }
                    else
                    {
                        GUI.Label(new Rect(x + 48, fieldY, width - 96, 28), prompt, new GUIStyle(small) { wordWrap = true });
                    }
                    fieldY += 32;
                    securityAnswers[item] = GUI.TextField(new Rect(x + 48, fieldY, width - 96, 34), securityAnswers[item], loginField);
                    fieldY += 48;
                }
                if (passwordRecoveryOpen)
                {
                    GUI.Label(new Rect(x + 48, fieldY, width - 96, 18), "NEW PASSWORD", loginLabel);
                    // The new password and its confirmation sit side by side, and both are passed
                    // to ResetPassword.
                    recoveryPassword = GUI.PasswordField(new Rect(x + 48, fieldY + 20, 196, 34), recoveryPassword, '•', loginField);
                    recoveryConfirm = GUI.PasswordField(new Rect(x + 260, fieldY + 20, 212, 34), recoveryConfirm, '•', loginField);
                    fieldY += 64;
                }
                if (GlossyButton(new Rect(x + 48, fieldY, width - 96, IslandOverlayHeight), securitySignupOpen ? "CREATE SECURE ACCOUNT" : "RESET PASSWORD", candyButton))
                {
                    if (securitySignupOpen)
                    {
                        // The chosen indices are turned into question texts only when the form is
                        // submitted, so SignUp receives text rather than positions.
                        string[] questions = securityQuestionIndices.Select(index => securityQuestionChoices[index]).ToArray();
                        // SignUp takes the username, display name, email and passwords from the
                        // auth fields filled in earlier, along with the three questions and
                        // answers. On refusal its message goes into authError, which the line at
                        // the bottom of the modal shows.
                        if (accounts.SignUp(authUsername, authDisplayName, authEmail, authPassword, authConfirm, questions, securityAnswers, out authError))
                        {
                            // Once sign-up succeeds, the wallet is loaded for the new current user
                            // and analytics, if present, records the sign-up and opens a session.
                            // The modal then closes and a welcome notification is queued.
                            wallet.LoadForUser(accounts.Current.username); analytics?.RecordSignup(accounts.Current.username); analytics?.StartSession(accounts.Current.username); securitySignupOpen = false; notifications.Add("Welcome!", "Signed in as " + accounts.Current.displayName + ".", "ACCOUNT");
                            // As on sign-in, the password fields are cleared so a return to the
                            // title screen does not show them filled in.
                            authPassword = authConfirm = "";
                        }
                    }
                    else if (accounts.ResetPassword(recoveryUsername, securityAnswers, recoveryPassword, recoveryConfirm, out recoveryMessage))
                    {
                        // After a reset the recovery modal closes, the sign-in username is filled
                        // with the recovered name, the sign-in password is cleared and authError
                        // carries the guidance text for the sign-in panel.
                        passwordRecoveryOpen = false;
                        authUsername = recoveryUsername;
                        authPassword = "";
                        authError = "Password changed. Sign in with your new password.";
                    }
                }
            }
            // The message sits at a fixed spot near the bottom edge, so it shows on either step
            // and after a failed reset. At sign-up it shows SignUp's refusal, which the title panel
            // under the modal would hide.
            string modalMessage = securitySignupOpen ? authError : recoveryMessage;
            if (!string.IsNullOrWhiteSpace(modalMessage)) GUI.Label(new Rect(x + 48, y + height - 54, width - 96, 36), modalMessage, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
        }

        /// <summary>
        /// Shows a small panel at the lower right with world counts from the sandbox and a smoothed
        /// frame rate. Its height follows the number of rows.
        /// </summary>
        private void DrawStatsOverlay()
        {
            // This guards against a zero frame time, which would otherwise divide by zero.
            float frameRate = Time.unscaledDeltaTime > 0f ? 1f / Time.unscaledDeltaTime : 0f;
            // The first sample seeds the average, and later frames move it 8% toward the new rate.
            // For example, 60 with a frame at 30 gives 60 + 0.08 * (30 - 60) = 57.6. Unscaled time
            // keeps the reading independent of Time.timeScale.
            statsFps = statsFps <= 0f ? frameRate : Mathf.Lerp(statsFps, frameRate, 0.08f);
            SandboxController.WorldStats stats = sandbox.GetWorldStats();
            var rows = new (string label, string value)[]
            {
                ("Objects", stats.ObjectCount.ToString("N0")),
                ("Grass patches", stats.GrassPatchCount.ToString("N0")),
                ("Triangles", stats.TriangleCount.ToString("N0")),
                ("Vertices", stats.VertexCount.ToString("N0")),
                ("FPS", Mathf.RoundToInt(statsFps).ToString())
            };
            const float overlayWidth = 220f;
            const float padding = 10f;
            const float rowHeight = 18f;
            const float headerHeight = 22f;
            // With five rows this comes to 22 + 10 + 5 * 18 + 10 = 132 px.
            float panelHeight = headerHeight + padding + rows.Length * rowHeight + padding;
            // Dock above the status bar.
            const float anchorGap = 8f;
            // With the status bar hidden the panel sits 20 + 8 + 6 = 34 px above the bottom edge.
            // Otherwise the inset is IslandOverlayHeight + 14.
            float bottomInset = (hideStatusBar ? 20f : IslandOverlayHeight) + anchorGap + 6f;
            float x = Screen.width - overlayWidth - 16f;
            float y = Screen.height - panelHeight - bottomInset;
            GUI.Box(new Rect(x, y, overlayWidth, panelHeight), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + padding, y + 4f, overlayWidth - padding * 2f, headerHeight), "SCENE STATS (1)", new GUIStyle(small) { fontSize = 12 });
            float ry = y + headerHeight + padding;
            foreach (var (label, value) in rows)
            {
                GUI.Label(new Rect(x + padding, ry, 130f, rowHeight), label, small);
                // Values are right-aligned in a 70 px column at the panel's right edge, so numbers
                // of different lengths line up.
                GUI.Label(new Rect(x + overlayWidth - padding - 70f, ry, 70f, rowHeight), value, new GUIStyle(small) { alignment = TextAnchor.MiddleRight });
                ry += rowHeight;
            }
        }

        /// <summary>
        /// Draws a centred about card over a dimmed screen. Its height comes from summing fixed
        /// rows and the measured height of the wrapped notice text. The close button clears
        /// aboutModalOpen. The GUIStyles are rebuilt on each call.
        /// </summary>
        private void DrawCreditModal()
        {
            // Dim the background.
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previous;

            // Credit card. Copyright line is small and wraps.
            var copyStyle = new GUIStyle(small)
            {
                fontSize = 10,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(0.42f, 0.46f, 0.52f) }
            };
            var nameStyle = new GUIStyle(copyStyle)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                normal = { textColor = new Color(0.12f, 0.15f, 0.20f) }
            };
            var workStyle = new GUIStyle(copyStyle)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                normal = { textColor = new Color(0.15f, 0.18f, 0.24f) }
            };
            var titleStyle = new GUIStyle(small)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = Color.white }
            };

            // Measure the copyright text block so the card fits the text.
            const string CopyrightText = "For test purposes only — please do not distribute or copy.";
            // The measuring width of 256 equals cardWidth - 2 * pad, which is the width the notice
            // is drawn at further down. The measured height therefore matches how the text
            // actually wraps.
            float copyrightHeight = copyStyle.CalcHeight(new GUIContent(CopyrightText), 256f);
            const float pad = 12f;
            const float gap = 4f;
            const float rowHeight = 18f;
            // The terms follow the drawing order: the top pad, the 40 px logo block, a 6 px gap,
            // 20 px for the title row and its 2 px step, the wrapped notice, a gap, the last row,
            // the bottom pad and 4 px of slack.
            float bodyHeight = pad + 40f + 6f + 20f + copyrightHeight + gap + rowHeight + pad + 4f;
            const float titleBarHeight = 26f;
            const float cardWidth = 280f;
            float cardHeight = titleBarHeight + bodyHeight;

            float x = (Screen.width - cardWidth) / 2f;
            float y = (Screen.height - cardHeight) / 2f;

            // Frame and title bar.
            GUI.Box(new Rect(x - 1f, y - 1f, cardWidth + 2f, cardHeight + 2f), GUIContent.none, new GUIStyle(GUI.skin.box) { normal = { background = creditFrameTexture }, border = new RectOffset(0, 0, 0, 0) });
            GUI.Box(new Rect(x, y, cardWidth, titleBarHeight), GUIContent.none, new GUIStyle(GUI.skin.box) { normal = { background = creditTitleBarTexture }, border = new RectOffset(0, 0, 0, 0) });
            // The logo is optional. Without it, the title label starts at x + 10 and the body text
            // moves to the left margin.
            bool titleHasLogo = companyLogoTexture != null;
            if (titleHasLogo)
            {
                GUI.DrawTexture(new Rect(x + 6f, y + 4f, 18f, 18f), companyLogoTexture, ScaleMode.ScaleToFit);
            }
            GUI.Label(new Rect(x + (titleHasLogo ? 30f : 10f), y, 210f, titleBarHeight), "ABOUT", titleStyle);

            // Close (X) button on the title bar's right.
            if (GUI.Button(new Rect(x + cardWidth - 28f, y + 2f, 22f, titleBarHeight - 4f), "✕", new GUIStyle(small) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } }))
            {
                // Clearing the flag only affects later events. The rest of the card is still drawn
                // for this one.
                aboutModalOpen = false;
            }

            // Card body panel.
            var bodyRect = new Rect(x, y + titleBarHeight, cardWidth, bodyHeight);
            GUI.Box(bodyRect, GUIContent.none, new GUIStyle(GUI.skin.box) { normal = { background = creditBodyTexture }, border = new RectOffset(0, 0, 0, 0) });

            // Logo + copyright text.
            float logoX = x + pad;
            float contentY = bodyRect.y + pad;
            if (titleHasLogo)
            {
                GUI.DrawTexture(new Rect(logoX, contentY, 40f, 40f), companyLogoTexture, ScaleMode.ScaleToFit);
            }
            // The 48 px offset is the 40 px logo plus an 8 px gap. With a logo the text column is
            // 280 - 24 - 48 = 208 px wide.
            float textX = titleHasLogo ? logoX + 40f + 8f : logoX;
            float textWidth = cardWidth - pad * 2f - (titleHasLogo ? 48f : 0f);
            GUI.Label(new Rect(textX, contentY, textWidth, rowHeight), "NORTHWIND STUDIO", nameStyle);
            GUI.Label(new Rect(textX, contentY + rowHeight, textWidth, rowHeight - 2f), "© 2026–2027", copyStyle);

            // The lower rows start under the 40 px logo block plus 6 px, whether or not a logo is
            // drawn.
            float workY = contentY + 40f + 6f;
            GUI.Label(new Rect(logoX, workY, cardWidth - pad * 2f, rowHeight - 2f), "TORRETOR WORLD MVP", workStyle);
            workY += rowHeight + 2f;
            GUI.Label(new Rect(logoX, workY, cardWidth - pad * 2f, copyrightHeight), CopyrightText, copyStyle);
            workY += copyrightHeight + gap;
            GUI.Label(new Rect(logoX, workY, cardWidth - pad * 2f, rowHeight), "Developed by Jordan Mercer", copyStyle);
        }

        /// <summary>
        /// Builds a glowing logo from stacked tinted copies of the ray and glow textures centred on
        /// rect, then the logo artwork, then a moving highlight clipped to rect. A sine of unscaled
        /// time gives glow a value between 0 and 1 with a period of about 3.7 s (2π / 1.7). Several
        /// layers add up to 0.08 of it to their alpha so the light pulses.
        /// </summary>
        private void DrawIlluminatedLogo(Rect rect)
        {
            float glow = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 1.7f);
            Vector2 logoCenter = rect.center;
            Rect artwork = rect;
            Color previousColor = GUI.color;

            // The ray layers have fixed sizes around the logo's centre and do not scale with rect.
            var raysRect = new Rect(logoCenter.x - 410f, logoCenter.y - 275f, 820f, 550f);
            GUI.color = new Color(1f, 0.98f, 0.93f, 0.72f + glow * 0.08f);
            GUI.DrawTexture(raysRect, logoRaysTexture, ScaleMode.StretchToFill);
            GUI.color = new Color(1f, 1f, 1f, 0.46f);
            GUI.DrawTexture(raysRect, logoRaysTexture, ScaleMode.StretchToFill);
            GUI.color = new Color(1f, 1f, 1f, 0.58f);
            GUI.DrawTexture(new Rect(logoCenter.x - 330f, logoCenter.y - 220f, 660f, 440f), logoRaysTexture, ScaleMode.StretchToFill);

            // This layer extends rect by 175 px on each side and 108 px above and below.
            var wideRect = new Rect(rect.x - 175f, rect.y - 108f, rect.width + 350f, rect.height + 216f);
            GUI.color = new Color(1f, 0.94f, 0.84f, 0.62f + glow * 0.08f);
            GUI.DrawTexture(wideRect, logoGlowTexture, ScaleMode.StretchToFill);
            GUI.color = new Color(1f, 1f, 1f, 0.52f);
            GUI.DrawTexture(wideRect, logoGlowTexture, ScaleMode.StretchToFill);
            var logoGlow = new Rect(logoCenter.x - 190f, logoCenter.y - 108f, 380f, 216f);
            GUI.color = new Color(1f, 0.78f, 0.52f, 0.76f + glow * 0.08f);
            GUI.DrawTexture(logoGlow, logoGlowTexture, ScaleMode.StretchToFill);
            GUI.color = Color.white;
            GUI.DrawTexture(logoGlow, logoGlowTexture, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(logoCenter.x - 135f, logoCenter.y - 76f, 270f, 152f), logoGlowTexture, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(logoCenter.x - LeftPanelShift, logoCenter.y - 52f, 184f, 104f), logoGlowTexture, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(logoCenter.x - 68f, logoCenter.y - 68f, 136f, 136f), logoGlowTexture, ScaleMode.StretchToFill);
            GUI.color = new Color(1f, 0.92f, 0.72f, 0.82f);
            GUI.DrawTexture(new Rect(logoCenter.x - 310f, logoCenter.y - 18f, IslandOverlayWidth, 36f), logoGlowTexture, ScaleMode.StretchToFill);

            GUI.color = new Color(1f, 0.72f, 0.2f, 0.2f + glow * 0.08f);
            // A slightly larger amber copy of the logo sits behind the untinted one and shows as a
            // halo around its edges.
            GUI.DrawTexture(new Rect(artwork.x - 4f, artwork.y - 2f, artwork.width + 8f, artwork.height + 6f), brandLogo, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
            GUI.DrawTexture(artwork, brandLogo, ScaleMode.ScaleToFit, true);

            // The group clips the sweep to rect and makes its coordinates relative to rect's
            // corner.
            GUI.BeginGroup(rect);
            // The phase repeats about every 5.6 s (1 / 0.18). The band's centre moves from -90 to
            // width + 90, so the 130 px band starts and ends outside the clip area. With a width
            // of 400, phase 0.5 puts sweepX at 200.
            float sweepX = Mathf.Lerp(-90f, rect.width + 90f, Mathf.Repeat(Time.unscaledTime * 0.18f, 1f));
            GUI.color = new Color(1f, 0.94f, 0.68f, 0.18f);
            GUI.DrawTexture(new Rect(sweepX - 65f, -12f, 130f, rect.height + 24f), logoGlowTexture, ScaleMode.StretchToFill);
            GUI.EndGroup();

            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws an ordinary GUI.Button and passes its click result back unchanged. The shine strip
        /// is added only during Repaint, the one event that actually draws. The strip is inset 13
        /// px on each side and its height is 24% of the button with a minimum of 5 px, so a 50 px
        /// button gets a 12 px strip.
        /// </summary>
        private bool GlossyButton(Rect rect, string label, GUIStyle style)
        {
            bool clicked = GUI.Button(rect, label, style);
            if (Event.current.type == EventType.Repaint)
            {
                Color old = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.28f);
                GUI.DrawTexture(new Rect(rect.x + 13f, rect.y + 5f, rect.width - 26f, Mathf.Max(5f, rect.height * 0.24f)), loginShineTexture, ScaleMode.StretchToFill);
                GUI.color = old;
            }
            return clicked;
        }

        private void DrawAnimatedTitleSky()
        {
            if (skyBackdropTexture != null)
            {
                // ScaleAndCrop fills the screen without distorting the backdrop and crops whatever
                // overflows. The stretched gradient below is used only when no backdrop is set.
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), skyBackdropTexture, ScaleMode.ScaleAndCrop, true);
                return;
            }
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), skyGradientTexture, ScaleMode.StretchToFill);
        }

        private void DrawSkyCloud(float x, float y, float scale, float alpha, int variant)
        {
            // Nearly invisible clouds are skipped before any drawing or color change.
            if (alpha <= 0.01f) return;
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            float width = 285f * scale;
            float height = 142f * scale;
            if (cloudSpriteSheet != null)
            {
                // The sprite sheet is read as a 2x2 grid. Abs keeps negative variants in range.
                // The V offset uses 1 - row because texture coordinates start at the bottom, so
                // row 0 is the top half. For example, variant 3 gives column 1, row 1, which is
                // the bottom-right cell at (0.5, 0).
                int cloud = Mathf.Abs(variant) % 4;
                int column = cloud % 2;
                int row = cloud / 2;
                var uv = new Rect(column * 0.5f, (1 - row) * 0.5f, 0.5f, 0.5f);
                GUI.DrawTextureWithTexCoords(new Rect(x - width * 0.5f, y - height * 0.5f, width, height), cloudSpriteSheet, uv, true);
            }
            else if (realisticCloudTextures != null && realisticCloudTextures.Length > 0)
            {
                // Without a sprite sheet the variant picks a separate texture, wrapping by modulo
                // over the array length.
                GUI.DrawTexture(new Rect(x - width * 0.5f, y - height * 0.5f, width, height), realisticCloudTextures[Mathf.Abs(variant) % realisticCloudTextures.Length], ScaleMode.StretchToFill, true);
            }
            GUI.color = oldColor;
        }

        /// <summary>
        /// Builds a cloud from a soft shadow at 38% of alpha and four overlapping pieces of the
        /// cloud texture. The three puffs are sized from the height only, so they stay square
        /// whatever the width.
        /// </summary>
        private void DrawCartoonCloud(float x, float y, float scale, float alpha)
        {
            if (alpha <= 0.01f) return;
            Color oldColor = GUI.color;
            float width = 150f * scale;
            float height = 54f * scale;
            GUI.color = new Color(1f, 1f, 1f, alpha * 0.38f);
            GUI.DrawTexture(new Rect(x - width * 0.62f, y - height * 0.16f, width * 1.24f, height * 0.82f), cloudShadowTexture);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(x - width * 0.58f, y - height * 0.32f, width * 1.16f, height * 0.72f), cloudTexture);
            GUI.DrawTexture(new Rect(x - width * 0.38f, y - height * 0.72f, height * 0.92f, height * 0.92f), cloudTexture);
            GUI.DrawTexture(new Rect(x - width * 0.04f, y - height * 0.92f, height * 1.16f, height * 1.16f), cloudTexture);
            GUI.DrawTexture(new Rect(x + width * 0.26f, y - height * 0.62f, height * 0.82f, height * 0.82f), cloudTexture);
            GUI.color = oldColor;
        }

        private void DrawNotifications()
        {
            // Anchor near the right edge, directly below the top status bar.
            const float PanelWidth = 370f;
            const float PanelTop = 64f;
            float x = Screen.width - PanelWidth - 20f;
            // The panel is at most 430 px tall and leaves 20 px below it on short screens.
            // Screen.height 400 gives 400 - 64 - 20 = 316.
            GUI.Box(new Rect(x, PanelTop, PanelWidth, Mathf.Min(430, Screen.height - (int)PanelTop - 20)), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(x + 16, 78, 220, 28), "NOTIFICATIONS", title);
            if (GUI.Button(new Rect(x + 214, 76, 76, 30), "READ ALL"))
            {
                notifications.MarkAllRead();
            }
            if (GUI.Button(new Rect(x + 298, 76, 56, 30), "CLEAR"))
            {
                // Clearing also closes the notification panel.
                notifications.Clear();
                notificationPanel = false;
            }
            // At most six items are shown, in the order of the Items list.
            for (var index = 0; index < notifications.Items.Count && index < 6; index++)
            {
                PlayerNotification item = notifications.Items[index];
                GUI.Box(new Rect(x + 16, 118 + index * 54, 338, 46), (item.read ? "○" : "●") + " [" + item.category + "] " + item.title + "\n    " + item.detail + " • " + item.createdAt, card);
                // The hit test uses the same rect as the card drawn above, during MouseDown. A
                // press on a card sets its read flag, and the filled marker changes to an open one
                // on the next repaint.
                if (Event.current.type == EventType.MouseDown && new Rect(x + 16, 118 + index * 54, 338, 46).Contains(Event.current.mousePosition))
                {
                    item.read = true;
                }
            }
        }

        private void DrawJukeboxPanel(float rightPanelWidth)
        {
            // tbWidth holds the panel's left x. It takes the smaller of a fixed offset and one
            // that leaves room for the right panel, then clamps so the 260 px box stays on screen.
            // With Screen.width 1600 and rightPanelWidth 360: min(1074, 822) = 822.
            float tbWidth = Mathf.Clamp(Mathf.Min(Screen.width - 414 - 112f, Screen.width - rightPanelWidth - 148f - 260f - 10f), 10f, Screen.width - 260f - 10f);
            GUI.Box(new Rect(tbWidth, 64f, 260f, 148f), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(tbWidth + 16f, 76f, 228f, 24f), "🎶 JUKEBOX", title);
            string trackName = string.IsNullOrEmpty(sandbox.JukeboxTrackName) ? "Nothing playing" : sandbox.JukeboxTrackName;
            GUI.Label(new Rect(tbWidth + 16f, 104f, 228f, 20f), trackName, new GUIStyle(small) { wordWrap = true });
            if (GUI.Button(new Rect(tbWidth + 16f, 130f, 84f, 34f), sandbox.JukeboxPlaying ? "❚❚ PAUSE" : "▶ PLAY"))
            {
                sandbox.ToggleJukebox();
            }
            if (GUI.Button(new Rect(tbWidth + 108f, 130f, 72f, 34f), "NEXT ►"))
            {
                sandbox.NextJukeboxTrack();
            }
            GUI.Label(new Rect(tbWidth + 16f, 172f, 60, 20), "VOLUME", small);
            float newVolume = GUI.HorizontalSlider(new Rect(tbWidth + 82f, 178f, 126f, 18f), sandbox.JukeboxVolume, 0f, 1f);
            // The volume is pushed only when the slider moves by more than 0.001, so the setter is
            // not called on every GUI event.
            if (Mathf.Abs(newVolume - sandbox.JukeboxVolume) > 0.001f)
            {
                sandbox.SetJukeboxVolume(newVolume);
            }
            // The label reads the volume back from the sandbox and rounds it to a whole percent.
            GUI.Label(new Rect(tbWidth + 260f - 46f, 172f, 40, 20), string.Format("{0}%", Mathf.RoundToInt(sandbox.JukeboxVolume * 100f)), small);
        }

        private void DrawLeftRail()
        {
            GUI.Box(new Rect(0, 68f, NavigationWidth, Screen.height - 68), GUIContent.none, GUI.skin.box);
            // The Save button is pinned to the bottom of the screen, and the nav buttons are
            // spaced against it.
            float saveY = Screen.height - 60f - IslandOverlayHeight;
            // Twelve buttons share the height from y = 80 down to 12 px above Save, eleven steps
            // and the last button's height in that span. Each step is kept between 40 and 52 px.
            // On short screens the lower buttons can reach past Save.
            float step = Mathf.Clamp((saveY - 12f - 80f - IslandOverlayHeight) / 11f, 40f, 52f);
            float startY = 80f;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "◫\nWorlds", Panel.Worlds, new Color(0.29f, 0.56f, 0.85f), "Worlds — create, open, and delete your saved worlds.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "◆\nShapes", Panel.Build, new Color(0.95f, 0.68f, 0.24f), "Shapes — place raw shapes, terrain, and materials in your level.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "◇\n3D Model", Panel.ModelStudio, new Color(0.72f, 0.52f, 0.92f), "3D Model — isolate an item for focused editing, then return it to the level.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "≡\nScene", Panel.SceneManager, new Color(0.32f, 0.66f, 0.82f), "Scene Manager — list, select, hide, and restore every object in the level.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "~\nEnvironment", Panel.Environment, new Color(0.31f, 0.67f, 0.64f), "Environment — rain, snow, and customizable atmospheric haze.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "▦\nBuild", Panel.ModelBrowser, new Color(0.95f, 0.58f, 0.24f), "Build — opens full-screen search for models, effects, AI creation, AI design, and 3D text.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "▶\nGame", Panel.Game, new Color(0.25f, 0.75f, 0.68f), "Game — set object behaviors, playtest your world, and invite friends.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "☺\nAvatar", Panel.Avatar, new Color(0.9f, 0.32f, 0.42f), "Avatar — customize your character's look and manage spawn points.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "●\nSocial", Panel.Social, new Color(0.55f, 0.4f, 0.78f), "Social — friends, invites, and other players.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "◇\nStore", Panel.Market, new Color(0.6f, 0.24f, 0.42f), "Store — spend Crystals on new models and cosmetics.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "🎓\nLearn", Panel.Learning, new Color(0.32f, 0.72f, 0.46f), "Learning Center — tips on good 3D building and level-design practices.");
            startY += step;
            NavButton(new Rect(24f, startY, 108f, IslandOverlayHeight), "?\nHelp", Panel.Help, new Color(0.4f, 0.55f, 0.72f), "Help — guides and answers for using TorreTor.");
            // When no user is signed in, the null-conditional passes a null display name to Save.
            if (GUI.Button(new Rect(24f, saveY, 108f, IslandOverlayHeight), new GUIContent("✓\nSave", "Save — writes your current world to local storage.")))
            {
                sandbox.Save(accounts.Current?.displayName, accounts.CurrentIdentity);
            }
        }

        /// <summary>
        /// Draws one rail button. The active panel's button uses its full accent color, and the
        /// others use the accent moved 35% toward white. A click switches panel and opens the side
        /// panel that goes with the target.
        /// </summary>
        private void NavButton(Rect rect, string label, Panel target, Color accent, string tooltip)
        {
            Color old = GUI.backgroundColor;
            GUI.backgroundColor = panel == target ? accent : Color.Lerp(accent, Color.white, .35f);
            if (GUI.Button(rect, new GUIContent(label, tooltip)))
            {
                // Leaving the model studio while isolated modelling is active ends that mode
                // first, so it does not stay on under another panel.
                if (panel == Panel.ModelStudio && target != Panel.ModelStudio && sandbox.IsolatedModellingActive) { sandbox.ExitIsolatedModelling(); }
                // For these four panels the previous panel is remembered, but only when coming
                // from a different one. A repeated click therefore does not overwrite
                // previousPanel with the panel itself.
                if (target == Panel.Market || target == Panel.Avatar || target == Panel.Social || target == Panel.ModelBrowser) { if (panel != target) { previousPanel = panel; } }
                panel = target;
                // These lines only open panels. Targets outside the lists leave toolPanelOpen and
                // rightPanelOpen as they were.
                if (target == Panel.Worlds || target == Panel.Build || target == Panel.City || target == Panel.Game) toolPanelOpen = true;
                if (target == Panel.Social || target == Panel.Market || target == Panel.Help || target == Panel.Learning) rightPanelOpen = true;
            }
            // The background color is restored so later controls are not tinted by this button's
            // accent.
            GUI.backgroundColor = old;
        }
    }
}
