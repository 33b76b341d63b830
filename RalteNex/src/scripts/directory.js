// Directory pages: the menu's global search, the details page's sections and dialogs. Each action posts to
// AjaxBroker.aspx (form key "Funtion"), ImageUpload.aspx or a page method and puts the answer where it belongs.

// an error answer opens the error dialog, unless the caller shows it in place (inPlace)
function Ajax(fn, data, done, inPlace) {
    $.post('AjaxBroker.aspx', $.param($.extend({ Funtion: fn }, data || {}), true), null, 'text').done(function (answer) {
        answer = $.trim(answer);
        if (answer === 'timeout') { window.location = '../login.aspx'; return; }
        if (!inPlace && answer.indexOf("<div class='ui-state-error") === 0) { ShowError(answer); return; }
        done(answer);
    }).fail(function (xhr) {
        if (xhr.status === 401) window.location = '../login.aspx';
        else ShowError("<div class='ui-state-error warning-text'>" + xhr.status + ' ' + xhr.statusText + '</div>');
    });
}

function ShowError(html) {
    $('#AjaxError').html(html).dialog({ modal: true, width: 400 });
}

function OpenDialog(panel, html, buttons) {
    var dialog = $('#' + panel);
    if (html !== null) dialog.html(html);
    dialog.dialog({ modal: true, width: 520, buttons: buttons || {} });
    return dialog;
}

function Close(panel) {
    $('#' + panel).dialog('close');
}

// the Changepassword page method's answers: 1 wrong password, 2 confirmation differs, 3 stored, 4 same as the
// old one, 5 not stored; anything else is the policy's own message
function ChangePasswordMessage(answer) {
    var messages = {
        '1': 'The current password is not correct.',
        '2': 'The new password and its confirmation differ.',
        '3': 'The password has been changed.',
        '4': 'The new password must differ from the current one.',
        '5': 'The password could not be changed.'
    };
    return messages[answer] ? '<div class="ui-state-highlight warning-text">' + messages[answer] + '</div>' : answer;
}

function CheckInputLength(el) {
    return el.value.length < (el.maxLength > 0 ? el.maxLength : 255);
}

// ---- personal details ----
function BuildEditPersonal() {
    Ajax('BUILD_PERSONAL', {}, function (html) {
        OpenDialog('dialog_details', html, {
            OK: function () {
                Ajax('SAVE_PERSONAL', {
                    DisplayName: $('#EditDisplayName').val(), Title: $('#EditTitle').val(), Forename: $('#EditForename').val(),
                    Surname: $('#EditSurname').val(), JobFunction: $('#EditJobFunction').val(), Email: $('#EditEmail').val(),
                    Description: $('#EditDescription').val()
                }, function (answer) {
                    $('#accordion .personal_details').first().html(answer);
                    Close('dialog_details');
                });
            }
        });
    });
}

// ---- address ----
function BuildEditAddress() {
    Ajax('BUILD_ADDRESS', {}, function (html) {
        OpenDialog('dialog_details', html, {
            OK: function () {
                Ajax('SAVE_ADDRESS', {
                    Id: $('#PostalID').val(), Name: $('#EditPostalName').val(), Adr1: $('#EditAddress1').val(),
                    Adr2: $('#EditAddress2').val(), Adr3: $('#EditAddress3').val(), Adr4: $('#EditAddress4').val(),
                    County: $('#EditCounty').val(), Country: $('#EditCountry').val(), Code: $('#EditPostCode').val()
                }, function (answer) {
                    $('.address_details').html(answer);
                    Close('dialog_details');
                });
            }
        });
    });
}

function BuildAddress() {
    BuildEditAddress();
}

function BuildPreset() {
    Ajax('BUILD_PRESET_ADDRESSES', {}, function (html) {
        OpenDialog('address_presets', html).find('tr.selectable-row').click(function () {
            Ajax('SAVE_PRESET_ADDRESS', { Id: $(this).attr('AddressId') }, function (form) {
                $('#dialog_details').html(form);
                Close('address_presets');
                Ajax('UPDATE_ADDRESS_DISPLAY', {}, function (table) { $('.address_details').html(table); });
            });
        });
    });
}

function ResetAddress() {
    $('#dialog_details input[type=text]').val('');
    $('#PostalID').val('0');
}

// ---- departments ----
function BuildDepartments() {
    Ajax('BUILD_DEPARTMENT', {}, function (html) {
        var section = $('.department_details, #department_details');
        var before = section.find('td[DptId]').map(function () { return $(this).attr('DptId'); }).get();
        var dialog = OpenDialog('dialog_details', html, {
            OK: function () {
                var now = dialog.find('a.selected').map(function () { return $(this).attr('DepartmentId'); }).get();
                var data = {};
                var removed = $.grep(before, function (id) { return $.inArray(id, now) < 0; });
                var added = $.grep(now, function (id) { return $.inArray(id, before) < 0; });
                if (removed.length) data.Old = removed.join(',');
                if (added.length) data.New = added.join(',');
                // with no department left the answer is the same error block the page shows in the section
                Ajax('SAVE_DEPARTMENTS', data, function (answer) {
                    section.html(answer);
                    Close('dialog_details');
                }, true);
            }
        });
        dialog.find('a[DepartmentId]').each(function () {
            $(this).toggleClass('selected ui-state-highlight', $.inArray($(this).attr('DepartmentId'), before) >= 0);
        }).click(function () {
            $(this).toggleClass('selected ui-state-highlight');
            return false;
        });
    });
}

// ---- custom data ----
// a date is stored as its day count from 30/12/1899, which the code reads back as CAST(CAST(col AS INT)-2 AS DateTime)
// read from the text the field shows, in its own dateFormat: BUILD_CUSTOM sets the value after the datepicker is attached
function DayCount(input) {
    if ($(input).val() === '') return '';
    var d = $.datepicker.parseDate($(input).datepicker('option', 'dateFormat'), $(input).val());
    return String(Math.round((Date.UTC(d.getFullYear(), d.getMonth(), d.getDate()) - Date.UTC(1899, 11, 30)) / 86400000));
}

function BuildCustomEdit() {
    Ajax('BUILD_CUSTOM', {}, function (html) {
        var dialog = OpenDialog('dialog_details', html, {
            OK: function () {
                var inputs = dialog.find('.CustomInput');
                Ajax('SAVE_CUSTOM', {
                    Key: inputs.map(function () { return this.id; }).get().join(','),
                    Values: inputs.map(function () {
                        return $(this).attr('FieldType') === 'Date' ? DayCount(this) : $(this).val();
                    }).get(),
                    Types: inputs.map(function () { return $(this).attr('FieldType'); }).get().join(',')
                }, function (answer) {
                    $('#accordion .custom_details').html(answer);
                    Close('dialog_details');
                });
            }
        });
    });
}

// ---- profile photo ----
function CallChangeProfileImage() {
    $('#ProfileImageFrame').attr('src', 'ImageUpload.aspx?ColName=Image1');
    OpenDialog('ChangeProfileImage', null);
}

function RefreshProfileImage() {
    var image = $('#ProfileImage');
    image.attr('src', image.attr('src').replace(/&t=\d+$/, '') + '&t=' + new Date().getTime());
    if ($('#ChangeProfileImage').hasClass('ui-dialog-content')) Close('ChangeProfileImage');
}

function DeleteProfileImage() {
    OpenDialog('Delete_Notice', null, {
        Yes: function () {
            Close('Delete_Notice');
            Ajax('DELETE_PROFILE_IMAGE', {}, RefreshProfileImage);
        },
        No: function () { Close('Delete_Notice'); }
    });
}

// ---- password ----
function AddChangePasswordDialog() {
    if (cannotchangepwd === 'True') { OpenDialog('Changepwd_warning', null); return; }
    $('#dtxtusername').val(accusername);
    var dialog = OpenDialog('changepasswd_Dialog', null, {
        OK: function () {
            PageMethods.Changepassword(accusername, $('#dtxtoldpwd').val(), $('#dtxtnewpwd').val(), $('#dtxtconfirmpwd').val(), function (answer) {
                dialog.find('.changepwd-answer').html(ChangePasswordMessage(answer));
            });
        }
    });
}

// ---- extensions ----
function BuildAddExtensions() {
    Ajax('BUILD_EXTENSION', {}, function (html) {
        var dialog = OpenDialog('dialog', html, {
            OK: function () {
                Ajax('SAVE_EXTENSION', {
                    ExtensionId: $('#AvailableExtension').val(), MainExtension: $('#MainExtension').val(), PrimaryUser: $('#PrimaryExtension').val()
                }, function (answer) {
                    $('#ExtensionContainer > .warning-text').remove();
                    $('#ExtensionContainer').append(answer);
                    Close('dialog');
                });
            }
        });
        dialog.find('#ExtensionSearchMask').hide();
        dialog.find('#ExtensionSearch').on('keyup', function () {
            PageMethods.SearchForExtension($(this).val(), function (list) { $('#ExtensionList').html(list); });
        });
    });
}

function RemoveExt(id) {
    Ajax('REMOVE_EXT', { ExtId: id }, function () { $('#Extension' + id).remove(); });
}

// ---- relations ----
function BuildAddRelation() {
    var dialog = OpenDialog('Add_Relation', null);
    dialog.find('#RelationSearch').val('').off('keyup').on('keyup', function () {
        Ajax('SEARCH_RELATIONS', { Query: $(this).val() }, function (html) {
            dialog.find('#RelationResults').html(html).find('.Add').click(function () {
                Ajax('ADD_RELATIONS', { RelationId: $(this).attr('UserId') }, function (answer) {
                    $('#RelationshipContainer > .warning-text').remove();
                    $('#RelationshipContainer').append(answer);
                    Close('Add_Relation');
                });
            });
        });
    });
}

function RemoveRelation(id) {
    Ajax('REMOVE_REL', { RelId: id }, function () { $('#Relation' + id).remove(); });
}

// ---- highlight ----
function ToggleHighlight() {
    if ($('#HighlightContainer .highlight-pallet').length) { $('#HighlightContainer .highlight-pallet').remove(); return; }
    Ajax('BUILD_PALLET', {}, function (html) {
        $('#HighlightContainer').append(html).find('table.pallet-table').click(function () {
            Ajax('SAVE_HIGHLIGHT', { Hid: $(this).attr('hid') }, function (answer) { $('#HighlightContainer').html(answer); });
        });
    });
}

function RemoveHighlight(id) {
    Ajax('REMOVE_HIGHLIGHT', {}, function (answer) { $('#HighlightContainer').html(answer); });
}

// ---- notes ----
function NoteDatePickers(start, end, altStart, altEnd) {
    $(start).datepicker({ dateFormat: userdateformat, altField: altStart, altFormat: 'dd/mm/yy' });
    $(end).datepicker({ dateFormat: userdateformat, altField: altEnd, altFormat: 'dd/mm/yy' });
}

function SaveNote(id, title, start, end, text) {
    Ajax('ADD_NOTE', { NoteId: id, NoteTitle: title, NoteStart: start, NoteEnd: end, NoteText: text }, function (answer) {
        if (id === 0) {
            $('#NotesContainer .no-notes').remove();
            $('#NotesContainer').prepend(answer);
        } else {
            $('#Note' + id).replaceWith(answer);
        }
        Close('Note_Dialog');
    });
}

function AddNoteDialog() {
    var dialog = $('#Note_Dialog');
    dialog.find('.edit-note').remove();
    dialog.find('#AddNoteContainer').show().find('input, textarea').val('');
    NoteDatePickers('#AddNoteStart', '#AddNoteEnd', '#altInputAddNoteStart', '#altInputAddNoteEnd');
    OpenDialog('Note_Dialog', null, {
        OK: function () {
            SaveNote(0, $('#AddNoteTitle').val(), $('#AddNoteStart').val() ? $('#altInputAddNoteStart').val() : '',
                $('#AddNoteEnd').val() ? $('#altInputAddNoteEnd').val() : '', $('#AddNoteText').val());
        }
    });
}

function EditNote(id) {
    Ajax('EDIT_NOTE', { NoteId: id }, function (html) {
        var dialog = $('#Note_Dialog');
        dialog.find('.edit-note').remove();
        dialog.find('#AddNoteContainer').hide();
        dialog.append($('<div class="edit-note"></div>').html(html));
        $('#altInputEditStart, #altInputEditEnd').datepicker({ dateFormat: 'dd/mm/yy' });
        OpenDialog('Note_Dialog', null, {
            OK: function () {
                SaveNote(id, $('#EditTitle').val(), $('#altInputEditStart').val(), $('#altInputEditEnd').val(), $('#EditNoteText').val());
            }
        });
    });
}

function RemoveNote(id) {
    OpenDialog('Delete_Notice', null, {
        Yes: function () {
            Close('Delete_Notice');
            Ajax('REMOVE_NOTE', { NoteId: id }, function () { $('#Note' + id).remove(); });
        },
        No: function () { Close('Delete_Notice'); }
    });
}

function GetExpired() {
    Ajax('EXPIRED_NOTES', {}, function (html) {
        $('.expired-notes').hide();
        $('#NotesContainer').append(html);
    });
}

function HideExpired() {
    $('.expired-hideable').remove();
    $('.expired-notes').show();
}

function GetFuture() {
    Ajax('FUTURE_NOTES', {}, function (html) {
        $('.future-notes').hide();
        $('#NotesContainer').append(html);
    });
}

function HideFuture() {
    $('.future-hideable').remove();
    $('.future-notes').show();
}

// ---- the page ----
$(function () {
    if ($('#accordion').length) $('#accordion').accordion({ heightStyle: 'content', collapsible: true });
    $('#GlobalSearch').on('keydown', function (e) {
        if (e.which !== 13) return;
        e.preventDefault();
        var text = encodeURIComponent($(this).val());
        var sid = new URLSearchParams(window.location.search).get('sid');
        if (sid) { window.location = 'Searches.aspx?sid=' + sid + '&globalsearch=' + text; return; }
        Ajax('DEFAULT_SEARCH', {}, function (id) {
            if (id !== '') window.location = 'Searches.aspx?sid=' + id + '&globalsearch=' + text;
        });
    });
});
